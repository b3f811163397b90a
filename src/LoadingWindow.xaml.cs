/*
 * Shows loading status and a percentage bar while the launcher starts up. Closing it while it is
 * visible asks CloseGuard to confirm, and once it has closed the whole application shuts down.
 */
using System;
using System.Windows;

namespace Launcher
{
    public partial class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            InitializeComponent();
            Closing += (o, e) =>
            {
                // A hidden window closes without asking, so the prompt appears only while the
                // window is on screen.
                if (IsVisible && !Launcher.assets.CloseGuard.Confirm())
                    e.Cancel = true;
            };
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void HideLoading()
        {
            Hide();
        }

        public void SetStatus(string text)
        {
            StatusText.Text = text ?? string.Empty;
        }

        // Adjusts the progression bar width (0..100) relative to bar container.
        public void SetProgress(int percent)
        {
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            ProgressPanel.Visibility = Visibility.Visible;
            // Falls back to a width of 208 before the container has been measured.
            double totalWidth = ProgressPanel.ActualWidth > 0 ? ProgressPanel.ActualWidth : 208;
            // With an unmeasured container at 50 percent, the bar becomes 208 * 50 / 100 = 104
            // wide.
            ProgressionBar.Width = totalWidth * percent / 100.0;
            ProgressionText.Text = $"{percent}%";
        }
    }
}
