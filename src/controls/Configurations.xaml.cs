using Launcher.assets;
using System.Windows;
using System.Windows.Controls;

namespace Launcher.controls
{
    /// <summary>
    /// Painel da engrenagem: as três configurações e Reparar, Abrir pasta e Desinstalar.
    /// </summary>
    public partial class Configurations : UserControl
    {
        public Configurations()
        {
            InitializeComponent();
            // The boxes are refreshed each time the panel opens, so they always show the saved settings.
            IsVisibleChanged += (o, e) =>
            {
                if (IsVisible) LoadSettings();
            };
        }

        private void LoadSettings()
        {
            AutoPlayBox.IsChecked = Core.AppSettings.AutoPlay;
            UpdateWorldsOnStartupBox.IsChecked = Core.AppSettings.UpdateWorldsOnStartup;
            CloseAppOnPlayBox.IsChecked = Core.AppSettings.CloseAppOnPlay;
        }

        // Click only fires for the player's own toggles; App saves the settings on exit.
        private void Setting_Click(object sender, RoutedEventArgs e)
        {
            Core.AppSettings.AutoPlay = AutoPlayBox.IsChecked == true;
            Core.AppSettings.UpdateWorldsOnStartup = UpdateWorldsOnStartupBox.IsChecked == true;
            Core.AppSettings.CloseAppOnPlay = CloseAppOnPlayBox.IsChecked == true;
            Core.SaveClientInfo = true;
        }

        private void Repair_Click(object sender, RoutedEventArgs e)
        {
            RepairButton.IsChecked = false;
            Core.MainWindow.WorldInvisibleMask_Click(this, null);
            Core.HomeWindow.RequestRepair();
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            Core.MainWindow.WorldInvisibleMask_Click(this, null);
            Core.HomeWindow.RequestOpenFolder();
        }

        private void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            Core.MainWindow.WorldInvisibleMask_Click(this, null);
            Core.HomeWindow.RequestUninstall();
        }

        // Marca o Reparar até o jogador clicar nele.
        public void MarkRepairAttention()
        {
            RepairButton.IsChecked = true;
        }
    }
}
