/*
 * Collects a display name and API key and either adds a new entry or replaces the key of an
 * existing one through the core's ApplyAsync. In edit mode the name is fixed, and saving stays
 * disabled until the Loaded handler reads the saved config.toml and records its revision. That
 * revision is then passed with the update operation. While a save runs, every input is disabled
 * and closing is refused. A successful result sets IsSaved and SavedName and closes the dialog
 * with DialogResult true, and the key box is cleared whenever the window closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Switchboard.App
{
    public partial class AccapiDialog : Window
    {
        /// <summary>官方注册页。</summary>
        public const string RegistrationUrl = "https://api.accapi.fun/";
        private readonly ISwitchboardCore _core;
        private readonly AccountSummary _existing;
        /// <summary>
        /// Stays null until the edit-mode read succeeds, and save refuses to run for an existing
        /// entry while it is null.
        /// </summary>
        private string? _expectedRevision;
        /// <summary>
        /// True only from the start of ApplyAsync until its finally block; it blocks repeated
        /// clicks and window closing.
        /// </summary>
        private bool _saving;
        public bool IsSaved { get; private set; }
        public string SavedName { get; private set; } = "";

        public AccapiDialog(ISwitchboardCore core, AccountSummary? existing = null)
        {
            InitializeComponent();
            _core = core;
            _existing = existing;
            if (existing is not null)
            {
                Title = DialogHeading.Text = "编辑中转站";
                DisplayNameInput.Text = existing.DisplayName;
                DisplayNameInput.IsReadOnly = true;
                ApiKeyLabel.Text = "新的 API Key";
                SaveHint.Text = "填写新 Key 替换原 Key；保存后，切换到此中转站才应用。";
                // Only the Loaded handler turns this back on, and only after the revision has been
                // read.
                SaveAction.IsEnabled = false;
            }
            MainWindow.PrepareDialog(this);
            // Any edit abandons that field's earlier diagnosis immediately, whether corrected or not.
            DisplayNameInput.TextChanged += (_, _) => SaveError.Text = "";
            ApiKeyInput.PasswordChanged += (_, _) => SaveError.Text = "";
            Loaded += async (_, _) =>
            {
                if (_existing is not null)
                {
                    try
                    {
                        var file = await _core.ReadSavedFileAsync(_existing.Id, "config.toml");
                        // If the dialog closed while the read was pending, stop without storing
                        // the revision or enabling save.
                        if (!IsVisible) return;
                        _expectedRevision = file.Revision;
                        SaveAction.IsEnabled = true;
                    }
                    catch
                    {
                        // Any read failure leaves the revision null and save disabled, so the edit
                        // cannot go ahead.
                        SaveError.Text = "无法读取原中转站，请返回后重新打开。";
                    }
                }
                ApiKeyInput.Focus();
            };
            // Refusing to close mid-save means IsSaved always reflects the operation's outcome
            // before the dialog goes away.
            Closing += (_, e) => { if (_saving) e.Cancel = true; };
            // The plaintext must not outlive the dialog even when it was cancelled or failed.
            Closed += (_, _) => ApiKeyInput.Clear();
        }

        private void RegisterAction_Click(object sender, RoutedEventArgs e) => OpenRegistration();

        /// <summary>打开 TokenHarbor 注册页。</summary>
        private void OpenRegistration()
        {
            try
            {
                // UseShellExecute lets the shell open the URL in the default browser, because
                // Process.Start with a bare URL fails on .NET Core.
                Process.Start(new ProcessStartInfo(RegistrationUrl) { UseShellExecute = true });
                RegistrationFeedback.Text = "";
            }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
            {
                RegistrationFeedback.Text = "浏览器未能打开，请手动访问上面的地址。";
            }
        }

        private async void SaveAction_Click(object sender, RoutedEventArgs e)
        {
            // In edit mode, a null revision means the load has not finished or has failed.
            if (_saving || _existing is not null && _expectedRevision is null) return;
            if (string.IsNullOrWhiteSpace(DisplayNameInput.Text))
            {
                SaveError.Text = "请输入显示名称。";
                DisplayNameInput.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(ApiKeyInput.Password))
            {
                SaveError.Text = "请填写 TokenHarbor 的 API Key。";
                ApiKeyInput.Focus();
                return;
            }
            _saving = true;
            DisplayNameInput.IsEnabled = ApiKeyInput.IsEnabled = RegisterAction.IsEnabled = CancelAction.IsEnabled = SaveAction.IsEnabled = false;
            SaveAction.Content = "正在保存…";
            SaveError.Text = "";
            try
            {
                // A new entry takes the trimmed name, while an update sends only the id, the new
                // key and the revision, since the name is read-only.
                SwitchboardOperation operation = _existing is null
                    ? new AddAccapiOperation(DisplayNameInput.Text.Trim(), ApiKeyInput.Password)
                    : new UpdateAccapiKeyOperation(_existing.Id, ApiKeyInput.Password, _expectedRevision);
                var result = await _core.ApplyAsync(operation);
                // On a reported failure the core's message is shown and the inputs are kept; the
                // finally block still re-enables the controls.
                if (!result.Succeeded) { SaveError.Text = result.Message; return; }
                IsSaved = true;
                SavedName = DisplayNameInput.Text.Trim();
            }
            catch
            {
                SaveError.Text = "保存未完成，请重试；输入已保留。";
            }
            finally
            {
                _saving = false;
                DisplayNameInput.IsEnabled = ApiKeyInput.IsEnabled = RegisterAction.IsEnabled = CancelAction.IsEnabled = SaveAction.IsEnabled = true;
                SaveAction.Content = "保存";
            }
            // This runs after finally has cleared _saving, so the Closing handler does not cancel
            // the close that setting DialogResult starts.
            if (IsSaved) DialogResult = true;
        }
    }
}
