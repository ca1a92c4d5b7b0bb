/*
 * Asks the user to confirm deleting a saved profile. The caller reads DialogResult, which becomes
 * true only when Delete is clicked for a profile that is not the current one.
 */
using System.Windows;

namespace Switchboard.App
{
    public partial class DeleteProfileDialog : Window
    {
        public DeleteProfileDialog(AccountSummary account)
        {
            InitializeComponent();
            // One string serves as both the window title and the heading, picked by whether
            // KindLabel equals the relay-kind label.
            Title = Heading.Text = account.KindLabel == "中转站"
                ? "删除已保存中转站"
                : "删除已保存账号";
            DeleteAction.IsEnabled = !account.IsCurrent;
            DeleteAction.ToolTip = account.IsCurrent
                ? "当前正在使用的账号不能删除，请先切换到其他账号。"
                : null;
            ProfileName.Text = "删除「" + account.DisplayName + "」？";
            MainWindow.PrepareDialog(this);
            // Initial focus goes to Cancel, so keyboard activation starts on the non-destructive
            // choice.
            Loaded += (_, _) => CancelAction.Focus();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Rechecks the flag, so the current profile stays undeletable even if this handler
            // runs anyway.
            if (DeleteAction.IsEnabled)
            {
                DialogResult = true;
            }
        }
    }
}
