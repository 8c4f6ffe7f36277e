/*
 * Sets up localization and theme, runs app initialization if it has not been done, then shows the
 * main window; on exit, pending thumbnail fetches are cancelled.
 */
using System.Windows;
using Tallenia.Utils;

namespace Tallenia
{
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            LocalizationUtil.Configure();
            ThemeUtil.Configure();
            if (!Initialization.IsInitialized())
            {
                Initialization.InitializeApp();
            }
            new MainWindow().Show();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            ThumbnailUtil.CancelFetchThumbnail();
        }
    }
}
