/*
 * Starts the WPF application by hooking crash logging, building the ApplicationManager container,
 * logging startup and showing the MainWindow it resolves. On exit it logs and disposes that
 * container.
 */
using log4net;
using SaveToJaldaLin.Headless.Setup.Configuration;
using SaveToJaldaLin.Headless.Setup.Views;
using System;
using System.Windows;

namespace SaveToJaldaLin.Headless.Setup
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private ILog _log;

        private ApplicationManager _ioc;

        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            // Subscribed first so a crash while building the container still reaches the handler.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            _ioc = new ApplicationManager();

            _log = LogManager.GetLogger(typeof(App));

            _log.Info("Application starting");

            MainWindow window = _ioc.GetNonUiResolver().Resolve<MainWindow>();

            window.Show();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            
            // _log is still null if the crash comes before the logger is created, so such crashes
            // go unlogged.
            _log?.Fatal("The app crashed", ex);
        }

        private void App_OnExit(object sender, ExitEventArgs e)
        {
            _log?.Info("Application exiting");

            // Null-conditional because exit can happen before startup has built the container.
            _ioc?.Dispose();
        }
    }
}
