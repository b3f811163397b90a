/*
 * Decides whether the launcher may close. It returns true at once when no world operation is
 * running or the user has already agreed. Otherwise it shows a Yes/No warning.
 */
using System.Windows;

namespace Launcher.assets
{
    internal static class CloseGuard
    {
        private static bool Approved;

        public static bool Confirm()
        {
            if (Approved || !Core.WorldOperationInProgress())
                return true;

            MessageBoxResult result = MessageBox.Show(
                "Há uma atualização de mundo em andamento.\nFechar agora deixa o client incompleto e será preciso baixá-lo novamente.\n\nDeseja fechar mesmo assim?",
                "ZaldeRia Launcher",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                // Latched for the process lifetime, so later close attempts skip the prompt.
                Approved = true;
                return true;
            }
            return false;
        }
    }
}
