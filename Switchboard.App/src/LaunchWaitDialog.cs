/*
 * Shows a small window with a heading and an indeterminate progress bar while a launch runs. The
 * caller awaits ShowUntilRenderedAsync until the window first renders, may retitle it with
 * SetStage, and must call Complete to close it, since the Closing handler cancels every close
 * before then. The owner's enabled state is saved on show and restored on Complete, or at once if
 * Show throws.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Switchboard.App
{
    public sealed class LaunchWaitDialog : Window
    {
        private bool _completed;
        private bool _ownerWasEnabled;
        private readonly TextBlock _heading;
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting the show task from running inline
        /// inside the ContentRendered handler.
        /// </summary>
        private readonly TaskCompletionSource<bool> _rendered =
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public LaunchWaitDialog()
        {
            Title = "正在打开 Codex";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Background = (Brush)Application.Current.FindResource("SurfaceBrush");
            Foreground = (Brush)Application.Current.FindResource("TextBrush");
            MainWindow.PrepareDialog(this);

            var panel = new StackPanel { Margin = new Thickness(28), Background = Background };
            _heading = new TextBlock
            {
                Text = "正在打开 Codex",
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            panel.Children.Add(_heading);
            panel.Children.Add(new TextBlock
            {
                Text = "请稍候…",
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("MutedBrush"),
                Margin = new Thickness(0, 10, 0, 20)
            });
            var progress = new ProgressBar
            {
                IsIndeterminate = true,
                Height = 4,
                Background = (Brush)FindResource("BorderBrush"),
                Foreground = (Brush)FindResource("MutedBrush")
            };
            AutomationProperties.SetName(progress, "正在打开 Codex，请稍候");
            panel.Children.Add(progress);
            Content = panel;
            // Completes the task returned by ShowUntilRenderedAsync; TrySetResult ignores any
            // later call instead of throwing.
            ContentRendered += (_, _) => _rendered.TrySetResult(true);
            // Closing by the title bar or keyboard is cancelled until Complete sets _completed.
            Closing += (_, e) => { if (!_completed) e.Cancel = true; };
        }

        public void SetStage(String title)
        {
            Title = title;
            _heading.Text = title;
        }

        public Task ShowUntilRenderedAsync()
        {
            // 非模态显示，同时禁用所属窗口以阻止重新进入；过渡窗在完成前不可关闭。
            _ownerWasEnabled = Owner?.IsEnabled ?? false;
            if (Owner != null) Owner.IsEnabled = false;
            try
            {
                Show();
            }
            catch
            {
                if (Owner != null) Owner.IsEnabled = _ownerWasEnabled;
                throw;
            }
            // If the window never renders, this task never completes.
            return _rendered.Task;
        }

        public void Complete()
        {
            // Must be set before Close, or the Closing handler would cancel this close too.
            _completed = true;
            if (Owner != null) Owner.IsEnabled = _ownerWasEnabled;
            Close();
        }
    }
}
