/*
 * Startup support for the app: an append-only diagnostics log, a modal gate that must find no
 * pending release before the dashboard opens, and a notification-area icon that keeps the app
 * running when its window is closed or minimized. The gate reports through DialogResult: true when
 * the app is current, false once an update dialog has been shown, whichever way the user answered.
 * The tray controller tracks one window at a time, turns close and minimize into hiding, and
 * brings back that window and its newest visible owned window on request. While the tray is
 * active, a close routed through MinimizeOnClose only really happens after PrepareForShutdown or
 * with DialogResult true.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Switchboard.App
{
    internal static class StartupDiagnostics
    {
        /// <summary>
        /// When set, all writes go to this path instead of the per-user local app data log.
        /// </summary>
        internal static string? IsolatedLogPath { get; set; }
        /// <summary>
        /// Serialises appends from the UI thread and the instance listener within this process.
        /// </summary>
        private static readonly object Gate = new();
        public static string LogPath => IsolatedLogPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CodexSwitchboard", "diagnostics", "startup.log");

        /// <summary>
        /// Each call appends one line such as "&lt;timestamp&gt; | PID 1234 | update.check.begin",
        /// with " | TypeName | 0xHHHHHHHH" added when an error is given. Only IO and access
        /// failures are swallowed, and the directory is created on every call so a deleted folder
        /// comes back.
        /// </summary>
        public static void Write(string stage, Exception? error = null)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                    var suffix = error is null ? "" : $" | {error.GetType().Name} | 0x{error.HResult:X8}";
                    File.AppendAllText(LogPath, $"{DateTimeOffset.Now:O} | PID {Environment.ProcessId} | {stage}{suffix}{Environment.NewLine}");
                }
            }
            catch (IOException) { /* Diagnostics must never hide the original startup failure. */ }
            catch (UnauthorizedAccessException) { /* Same for restricted sessions. */ }
        }
    }

    /// <summary>Blocks the dashboard until SwitchDeck has installed its current release.</summary>
    public sealed class StartupUpdateGate : Window
    {
        private readonly ApplicationUpdate _updater;
        readonly string _currentVersion;
        private readonly System.Windows.Controls.TextBlock _status;
        private readonly System.Windows.Controls.ProgressBar _progress;
        private readonly System.Windows.Controls.Button _retry;
        /// <summary>
        /// Guards CheckAsync against overlap between the Loaded check and retry clicks.
        /// </summary>
        private bool _checking;
        /// <summary>
        /// Cancelled when the gate really closes, which abandons a check still in flight.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();

        public StartupUpdateGate(ApplicationUpdate updater, string currentVersion)
        {
            _updater = updater; _currentVersion = currentVersion;
            Title = "SwitchDeck · v" + currentVersion;
            Width = 460; SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterScreen;
            MainWindow.PrepareDialog(this);
            Background = (System.Windows.Media.Brush)FindResource("SurfaceBrush");
            Foreground = (System.Windows.Media.Brush)FindResource("TextBrush");
            var body = new System.Windows.Controls.StackPanel { Margin = new Thickness(28) };
            body.Children.Add(new System.Windows.Controls.TextBlock { Text = "检查更新", FontSize = 22, FontWeight = FontWeights.SemiBold });
            _status = new System.Windows.Controls.TextBlock { Text = "正在检查新版本…", Margin = new Thickness(0,14,0,0), TextWrapping = TextWrapping.Wrap };
            body.Children.Add(_status);
            _progress = new System.Windows.Controls.ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0,18,0,0) };
            body.Children.Add(_progress);
            var actions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0,22,0,0) };
            var later = new System.Windows.Controls.Button { Content = "收起到托盘", IsCancel = true, Style = (Style)FindResource("QuietButton"), Margin = new Thickness(0,0,10,0) };
            // Close goes through the Closing handler below, so with a tray present this hides the
            // gate rather than ending it.
            later.Click += (_,_) => Close();
            _retry = new System.Windows.Controls.Button { Content = "重试检查", IsDefault = true, Style = (Style)FindResource("PrimaryButton"), Visibility = Visibility.Collapsed };
            _retry.Click += async (_,_) => await CheckAsync();
            actions.Children.Add(later); actions.Children.Add(_retry);
            actions.Margin = new Thickness(28,0,28,24);
            Content = MainWindow.DialogShell(body, actions);
            // When the tray takes the close (cancelling it and minimizing), the check keeps
            // running; only a real close cancels _lifetime. A close caused by DialogResult true,
            // or after PrepareForShutdown, is not intercepted.
            Closing += (_, e) => {
                if (Application.Current is App application && application.Tray?.MinimizeOnClose(this, e) == true) return;
                _lifetime.Cancel();
            };
            Loaded += async (_,_) => await CheckAsync();
        }

        /// <summary>
        /// Results: Failed shows the retry UI; no release means the app is current and the gate
        /// closes with DialogResult true; a release opens UpdateDialog modally and the gate then
        /// closes with DialogResult false whatever the user chose. Setting DialogResult needs the
        /// gate to have been shown with ShowDialog.
        /// </summary>
        private async Task CheckAsync()
        {
            if (_checking || _lifetime.IsCancellationRequested) return;
            _checking = true; _retry.IsEnabled = false; _progress.Visibility = Visibility.Visible;
            _status.Text = "正在检查新版本…"; StartupDiagnostics.Write("update.check.begin");
            try {
                var check = await _updater.CheckAsync(_lifetime.Token);
                // If the gate was closed while the check ran, its result is dropped instead of
                // being applied to a closed window.
                _lifetime.Token.ThrowIfCancellationRequested();
                if (check.Failed) { ShowFailure(); return; }
                if (check.Release == null) { StartupDiagnostics.Write("update.check.current"); DialogResult = true; return; }
                StartupDiagnostics.Write("update.required." + check.Release.Version);
                _progress.Visibility = Visibility.Collapsed; _retry.Visibility = Visibility.Collapsed;
                _status.Text = "发现新版本，必须完成更新才能继续。";
                var accepted = new UpdateDialog(_updater, check.Release, _currentVersion) { Owner = this }.ShowDialog() == true;
                // The tray is torn down first, whether the install was accepted or refused, so it
                // cannot keep the closing window open or stay behind in the notification area.
                (Application.Current as App)?.Tray?.PrepareForShutdown();
                StartupDiagnostics.Write(accepted ? "update.install.requested" : "update.required.exit");
                DialogResult = false;
            } catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { /* App is inactive/shutting down. */ }
            catch (Exception error) { StartupDiagnostics.Write("update.check.error", error); if (!_lifetime.IsCancellationRequested) ShowFailure(); }
            finally { _checking = false; _retry.IsEnabled = true; }
        }

        private void ShowFailure()
        {
            StartupDiagnostics.Write("update.check.failed");
            _status.Text = "暂时无法检查更新。请确认网络连接后重试；检查完成前无法进入 SwitchDeck。可以收起到托盘，真正退出请用托盘菜单。";
            _progress.Visibility = Visibility.Collapsed; _retry.Visibility = Visibility.Visible;
        }
    }

    /// <summary>Keeps the app resident in the notification area after the primary window is hidden.</summary>
    internal sealed class TrayController : IDisposable
    {
        private readonly Application _app;
        private readonly System.Drawing.Icon _icon;
        private readonly System.Windows.Forms.NotifyIcon _tray;
        private readonly System.Windows.Forms.ContextMenuStrip _menu;
        private readonly System.Windows.Forms.ToolStripMenuItem _exit;
        /// <summary>
        /// The one window the tray minimizes and restores; replaced through SetWindow.
        /// </summary>
        private Window? _window;
        /// <summary>
        /// State to return to when leaving the tray: Normal or Maximized, never Minimized.
        /// </summary>
        private WindowState _restoreState;
        /// <summary>
        /// True while the window is hidden in the tray; keeps the remembered state from being
        /// overwritten and carries over to a window set later.
        /// </summary>
        private bool _inTray;
        private bool _disposed;

        public bool IsExiting { get; private set; }

        public TrayController(Application app)
        {
            _app = app;
            // Falls back to a clone of the generic icon, so the Dispose below releases an icon
            // owned here.
            _icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location)
                ?? (System.Drawing.Icon)System.Drawing.SystemIcons.Application.Clone();
            _menu = new System.Windows.Forms.ContextMenuStrip
            {
                BackColor = System.Drawing.Color.FromArgb(0x20, 0x23, 0x29), ForeColor = System.Drawing.Color.FromArgb(0xF0, 0xF2, 0xF5),
                ShowImageMargin = false, Renderer = new System.Windows.Forms.ToolStripProfessionalRenderer(new TrayColors())
            };
            var show = new System.Windows.Forms.ToolStripMenuItem("打开 SwitchDeck");
            // Menu and icon events are marshalled onto the WPF dispatcher before they touch any
            // window.
            show.Click += (_, _) => _app.Dispatcher.Invoke(RestoreWindow);
            _exit = new System.Windows.Forms.ToolStripMenuItem("退出程序");
            _exit.Click += (_, _) => _app.Dispatcher.Invoke(RequestExit);
            _menu.Items.Add(show); _menu.Items.Add(new System.Windows.Forms.ToolStripSeparator()); _menu.Items.Add(_exit);
            // Recomputed each time the menu opens, so the exit item reflects the window's current
            // state.
            _menu.Opening += (_, _) => {
                var allowed = CanExit;
                _exit.Enabled = allowed;
                _exit.Text = allowed ? "退出程序" : "退出程序（请先返回或完成当前操作）";
            };
            _tray = new System.Windows.Forms.NotifyIcon { Icon = _icon, Text = "SwitchDeck", ContextMenuStrip = _menu };
            _tray.MouseClick += (_, e) => {
                if (e.Button == System.Windows.Forms.MouseButtons.Left) _app.Dispatcher.Invoke(RestoreWindow);
            };
            _tray.DoubleClick += (_, _) => _app.Dispatcher.Invoke(RestoreWindow);
            _tray.Visible = true;
        }

        /// <summary>
        /// Exit is blocked only when the tracked window is a MainWindow reporting CanExit false;
        /// any other window, or none, allows it.
        /// </summary>
        private bool CanExit => _window is not MainWindow main || main.CanExit;
        public void SetWindow(Window window)
        {
            if (_window is not null) _window.StateChanged -= OnStateChanged;
            _window = window;
            // A minimized window is recorded as Normal, so restoring never lands back on
            // Minimized.
            _restoreState = window.WindowState == WindowState.Maximized
                ? WindowState.Maximized : WindowState.Normal;
            window.StateChanged += OnStateChanged;
            // If the previous window was in the tray, the replacement is hidden there too.
            if (_inTray) MinimizeWindow();
        }

        private void OnStateChanged(object? sender, EventArgs e)
        {
            if (IsExiting || _window is null) return;
            // A minimize moves the window into the tray and drops its taskbar button. Other states
            // are remembered only outside the tray: maximize then minimize leaves _restoreState at
            // Maximized for RestoreWindow.
            if (_window.WindowState == WindowState.Minimized) { _inTray = true; _window.ShowInTaskbar = false; }
            else if (!_inTray) _restoreState = _window.WindowState;
        }

        /// <summary>
        /// Returns true when it cancelled the close and hid the window; during exit, or for a
        /// window closing with DialogResult true, it leaves the close alone.
        /// </summary>
        public bool MinimizeOnClose(Window window, System.ComponentModel.CancelEventArgs args)
        {
            if (IsExiting || window.DialogResult == true) return false;
            args.Cancel = true; MinimizeWindow(); return true;
        }

        public void MinimizeWindow()
        {
            if (_window == null || IsExiting) return;
            _inTray = true;
            _window.ShowInTaskbar = false;
            _window.WindowState = WindowState.Minimized;
        }

        public bool RestoreWindow()
        {
            // Returning false tells callers such as the instance coordinator that the tray
            // restored nothing.
            if (_window == null || IsExiting) return false;
            _inTray = false;
            var target = _window;
            target.ShowInTaskbar = true;
            if (!target.IsVisible) target.Show();
            if (target.WindowState == WindowState.Minimized) target.WindowState = _restoreState;
            // Focus goes to the newest visible owned window, walking down the ownership chain so a
            // dialog stays above its owner.
            while (target.OwnedWindows.Cast<Window>().LastOrDefault(w => w.IsVisible) is Window owned)
            {
                target = owned;
                if (target.WindowState == WindowState.Minimized) target.WindowState = WindowState.Normal;
            }
            target.Activate();
            var handle = new System.Windows.Interop.WindowInteropHelper(target).Handle;
            if (handle != IntPtr.Zero) SetForegroundWindow(handle);
            return true;
        }

        private void RequestExit()
        {
            // While exit is blocked, the window is shown so the user can finish or leave the
            // current operation.
            if (!CanExit) { RestoreWindow(); return; }
            PrepareForShutdown();
            _app.Shutdown();
        }

        /// <summary>
        /// IsExiting is set before disposal so closing handlers stop turning closes into tray
        /// hiding during shutdown.
        /// </summary>
        public void PrepareForShutdown() { IsExiting = true; Dispose(); }

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (_disposed) return; _disposed = true;
            if (_window is not null) _window.StateChanged -= OnStateChanged;
            // Hiding first takes the icon out of the notification area before its handles are
            // released.
            _tray.Visible = false;
            _tray.Dispose(); _menu.Dispose(); _icon.Dispose();
        }

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);

        /// <summary>
        /// Dark palette for the context menu: Surface matches the menu's BackColor, and Hover is
        /// used for borders and selection.
        /// </summary>
        private sealed class TrayColors : System.Windows.Forms.ProfessionalColorTable
        {
            private static System.Drawing.Color Surface => System.Drawing.Color.FromArgb(0x20, 0x23, 0x29);
            private static System.Drawing.Color Hover => System.Drawing.Color.FromArgb(0x34, 0x39, 0x41);
            public override System.Drawing.Color ToolStripDropDownBackground => Surface;
            public override System.Drawing.Color MenuBorder => Hover;
            public override System.Drawing.Color MenuItemSelected => Hover;
            public override System.Drawing.Color MenuItemBorder => Hover;
            public override System.Drawing.Color MenuItemSelectedGradientBegin => Hover;
            public override System.Drawing.Color MenuItemSelectedGradientEnd => Hover;
        }
    }
}
