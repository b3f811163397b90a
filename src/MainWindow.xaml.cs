/*
 * Hosts the launcher's main window. It registers itself in Core when constructed and stays hidden
 * until ShowMainWindow swaps it in for the loading window. Closing asks CloseGuard for
 * confirmation, and a completed close shuts the application down. The settings button can pulse
 * until clicked, and opening the configuration panel fades in a mask whose click hides the panel
 * again.
 */
using Launcher.assets;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Launcher
{
    public partial class MainWindow : Window
    {
        private bool SettingsPulsing = false;
        public MainWindow()
        {
            this.InitializeComponent();
            // Core keeps this reference so other code can reach the window, and Hide keeps it
            // invisible until ShowMainWindow shows it.
            Core.MainWindow = this;
            Closing += Window_Closing;
            Hide();
        }

        public void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!CloseGuard.Confirm())
                e.Cancel = true;
        }

        private void MouseDownToDrag(object sender, MouseButtonEventArgs? e)
        {
            try
            {
                // DragMove throws unless the primary mouse button is down, so failures are
                // swallowed and the window just stays where it is.
                DragMove();
            }
            catch (Exception)
            {
            }
        }
        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        // Called when the window is closed — shutdown app.
        private void Window_Closed(object? sender, EventArgs e)
        {
            Application.Current.Shutdown();
        }

        // Show the main window after a short transition delay.
        public void ShowMainWindow(bool autoPlay = false)
        {
            // If the loading window is already hidden, nothing happens and this window stays
            // hidden.
            if (Core.loadingWindow.IsVisible)
            {
                // The continuation may run off the UI thread, so it goes back through
                // Dispatcher.Invoke before touching any window. Refresh comes before Show so the
                // home view is current when it appears, and the countdown starts only once the
                // window is visible.
                Task.Delay(2000).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        Core.loadingWindow.Hide();
                        Core.HomeWindow?.Refresh();
                        Show();
                        if (autoPlay) Core.HomeWindow?.BeginAutoPlayCountdown();
                    });
                });
            }
        }

        // Show configuration panel and the invisible mask that catches clicks.
        private void Config_Click(object sender, RoutedEventArgs e)
        {
            StopSettingsPulse();
            WorldInvisibleMask.BeginAnimation(
                OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.3))
                {
                    EasingFunction = new QuadraticEase
                    {
                        EasingMode = EasingMode.EaseOut
                    }
                }
            );
            // Hit testing turns on at once, so the mask catches clicks outside the panel while it
            // is still fading in.
            WorldInvisibleMask.IsHitTestVisible = true;
            ConfigPanel.Visibility = Visibility.Visible;
        }
        public void WorldInvisibleMask_Click(object sender, MouseButtonEventArgs? e)
        {
            ConfigPanel.Visibility = Visibility.Hidden;
            // Hit testing turns off before the 0.3-second fade-out, so clicks pass through right
            // away.
            WorldInvisibleMask.IsHitTestVisible = false;
            WorldInvisibleMask.BeginAnimation(
                OpacityProperty,
                new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.3))
                {
                    EasingFunction = new QuadraticEase
                    {
                        EasingMode = EasingMode.EaseIn
                    }
                }
            );
        }

        // Pulses the settings gear until the configuration panel is opened.
        public void PulseSettingsIcon()
        {
            // The flag stops a second call from restarting the animation, and StopSettingsPulse
            // clears it.
            if (SettingsPulsing) return;
            SettingsPulsing = true;
            try
            {
                // Opacity swings from 0.25 to 1.0 and back every 0.8 seconds, until
                // StopSettingsPulse removes the animation.
                SettingsButton.BeginAnimation(
                    OpacityProperty,
                    new DoubleAnimation
                    {
                        From = 0.25,
                        To = 1.0,
                        Duration = TimeSpan.FromSeconds(0.4),
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                    }
                );
            }
            catch { }
        }

        // Halt pulse animation and restore default state.
        private void StopSettingsPulse()
        {
            if (!SettingsPulsing) return;
            SettingsPulsing = false;
            try
            {
                // Passing null removes the animation, and opacity is then set back to 1.0 so the
                // button is fully opaque.
                SettingsButton.BeginAnimation(OpacityProperty, null);
                SettingsButton.Opacity = 1.0;
            }
            catch { }
        }

        // Forwards the repair attention mark to the configuration panel.
        public void MarkRepairAttention()
        {
            ConfigPanel.MarkRepairAttention();
        }
    }
}
