/*
 * Configures the desk-control app before it runs: it sets the shared application name, installs a
 * window factory on the singleton manager, and forwards the startup and exit events to that
 * manager.
 */
using System.Windows;

namespace SitStand.Calvoro
{
    public partial class App : Application
    {
        private ApplicationManager _applicationManager;

        public App()
        {
            ApplicationManager.AppName = "Wellanix Desk Control";
            // The process keeps running when windows are closed or hidden and ends only on an
            // explicit Shutdown call.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            _applicationManager = ApplicationManager.Instance;
            _applicationManager.WindowsFactory = new CalvoroWindowsFactory();

            Startup += OnStartup;            
        }
        
        private void OnStartup(object sender, StartupEventArgs startupEventArgs)
        {
            _applicationManager.StartUp();
        }

        private void App_OnExit(object sender, ExitEventArgs e)
        {
            _applicationManager.Shutdown();
        }
    }
}
