/*
 * Starts the WPF application. Before startup it names the app, registers the AlveLia window
 * factory on the ApplicationManager singleton, and fills in default table memory positions and the
 * table offset wherever the stored value is negative. The Startup and Exit events then hand
 * control to the manager's StartUp and Shutdown.
 */
using System.Windows;
using SitStand.AlveLia.ViewModels;

namespace SitStand.AlveLia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App 
    {
        private ApplicationManager _applicationManager;

        public App()
        {
            // AppName is static and is set before Instance is first read in this constructor.
            ApplicationManager.AppName = "Alvelia Software";
            
            // With explicit shutdown, closing windows does not end the process; the application
            // runs until Shutdown is called.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            _applicationManager = ApplicationManager.Instance;
            // Registered in the constructor, so the factory is in place before OnStartup calls
            // StartUp.
            _applicationManager.WindowsFactory = new AlveLiaWindowsFactory();

            Startup += OnStartup;

            // A negative stored position counts as unset and gets a default; zero or positive
            // values are kept. For example, -1 becomes 88.9, while 0 stays 0.
            if(ApplicationManager.Instance.SettingsManager.TableMemoryPosition1 < 0)
            {
                ApplicationManager.Instance.SettingsManager.TableMemoryPosition1 = 88.9;
            }

            if (ApplicationManager.Instance.SettingsManager.TableMemoryPosition2 < 0)
            {
                ApplicationManager.Instance.SettingsManager.TableMemoryPosition2 = 495.3;
            }

            if (ApplicationManager.Instance.SettingsManager.TableMemoryPosition3 < 0)
            {
                ApplicationManager.Instance.SettingsManager.TableMemoryPosition3 = 139.7;
            }

            // The offset follows the same negative-means-unset rule, but it is read through a
            // getter and written through a separate default setter.
            if(ApplicationManager.Instance.SettingsManager.GetTableOffset() < 0)
            {
                ApplicationManager.Instance.SettingsManager.setTableOffsetDefault(571.5);
            }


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
