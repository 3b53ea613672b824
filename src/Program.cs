/*
 * Shows the login dialog, opens the main form with the session it returns, and loops back to login
 * only when the main form closed by logout; an exception anywhere shows an error and ends the
 * application.
 */
using ComputerSalesApp.Services;
using ComputerSalesApp.UI;

namespace ComputerSalesApp;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        try
        {
            var restartLogin = false;
            do
            {
                restartLogin = false;
                using var login = new LoginForm();
                // Cancelling the dialog or getting no session breaks the loop, so the application
                // exits.
                if (login.ShowDialog() != DialogResult.OK || login.Session == null)
                {
                    break;
                }

                using var mainForm = new MainForm(login.Session);
                Application.Run(mainForm);
                restartLogin = mainForm.LogoutRequested;
            }
            while (restartLogin);
        }
        catch (Exception exception)
        {
            ErrorHandler.Show("Критическая ошибка", "Приложение не смогло продолжить работу.", exception);
        }
    }
}
