/*
 * Runs the tray application as a single process-wide instance: the first read of Instance builds
 * it, and the constructor does all of the startup. It takes a named mutex without waiting and
 * shuts down if another process holds it. Otherwise it sets up the tray icon and menu, then
 * creates the logger, the USB connection, the Bluetooth connection (only on OS version 6.2 or
 * later) and the data, settings and schedule managers. It links the worker and the schedule
 * manager to each other and starts the worker. Each Show and Hide method runs its work
 * synchronously on the WPF dispatcher, creates its window through WindowsFactory on first use,
 * reuses it after that, and logs failures instead of throwing. WindowsFactory has to be set before
 * any window is shown. Shutdown hides the tray icon and windows, disposes the worker and ends the
 * process.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using BluetoothLib;
using SitStand.Properties;
using SitStand.Windows;
using System.Threading;
using SitStand.ViewModels;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace SitStand
{
    public class ApplicationManager
    {
        #region Member variables

        /// <summary>
        /// The worker is exposed twice: as ApplicationWorker, and as the ITableManager whose
        /// TableConnected and TableRemoved events switch the tray icon.
        /// </summary>
        private readonly ApplicationWorker _applicationWorker;
        private readonly Usb2Lin _usb2Lin;
        /// <summary>
        /// Stays null on OS versions below 6.2, and the worker is then constructed with a null
        /// Bluetooth connection.
        /// </summary>
        private readonly Bluetooth2Lin _ble2Lin;
        private readonly DataManager _dataManager;
        private readonly ScheduleManager _scheduleManager;
        private readonly SettingsManager _settingsManager;
        private readonly ILogger _logger;
        
        /// <summary>
        /// Set on the first read of Instance and kept for the life of the process.
        /// </summary>
        private static ApplicationManager _instance;
        private IWindowsFactory _windowsFactory;

        /// <summary>
        /// Assigned only inside the constructor's try block, so it stays null when another instance
        /// holds the mutex or when creating it fails; Shutdown checks for that.
        /// </summary>
        private readonly NotifyIcon _notifyIcon;

        /// <summary>
        /// Each window field is filled on the first Show call and then reused; the Hide methods
        /// only hide the window, so the same object is shown again next time.
        /// </summary>
        private Window _mainWindow;
        private Window _settingsWindow;
        private Window _historyWindow;
        private Window _notificationWindow;
        private Window _connectionWindow;
        private Window _termsAndConditionWindow;
        /// <summary>
        /// Named after AppName, so a second process that opens a mutex with the same name fails the
        /// zero-wait check in the constructor.
        /// </summary>
        private Mutex _singleInstanceMutex;
        
        #endregion

        #region Properties
        /// <summary>
        /// Also names the single-instance mutex and, through ExportManager, the export folder under
        /// Documents, so changing it affects both.
        /// </summary>
        public static string AppName { get; set; } = "SitStand";

        public ApplicationWorker ApplicationWorker { get { return _applicationWorker; } }

        public ITableManager TableManager { get { return _applicationWorker; } }

        public Usb2Lin Usb2Lin { get { return _usb2Lin; } }

        public Bluetooth2Lin Ble2Lin { get { return _ble2Lin; } }

        public IDataManager DataManager { get { return _dataManager; } }

        public ScheduleManager ScheduleManager { get { return _scheduleManager; } }

        public SettingsManager SettingsManager { get { return _settingsManager; } }

        public ILogger Logger { get { return _logger; } }

        public IWindowsFactory WindowsFactory
        {
            get { return _windowsFactory; }
            set { _windowsFactory = value; }
        }
        /// <summary>
        /// Releases the single-instance mutex when the object is finalized; any exception from
        /// ReleaseMutex is swallowed so that finalization cannot throw.
        /// </summary>
        ~ApplicationManager()
        {
            try { _singleInstanceMutex.ReleaseMutex(); } catch (Exception) { }
        }
        #endregion

        /// <summary>
        /// Reading this the first time runs the whole startup in the constructor, including the
        /// mutex check and starting the worker.
        /// </summary>
        public static ApplicationManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ApplicationManager();
                }
                return _instance;
            }
        }
        /// <summary>
        /// Both icons are loaded from files next to the executable during field initialization,
        /// before the constructor body runs, and are swapped in by the connection events.
        /// </summary>
        Icon _connectedIcon = new Icon(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tray_Icon_Connected.ico"));
        Icon _disconnectedIcon = new Icon(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tray_Icon_Disconnected.ico"));
        
        ApplicationManager()
        {
            _singleInstanceMutex = new Mutex(false, ApplicationManager.AppName);
            // WaitOne with a zero timeout returns at once; false means the named mutex is owned
            // elsewhere.
            if (!_singleInstanceMutex.WaitOne(0))
            {
                MessageBox.Show(ApplicationManager.AppName + " is already running");
                // At this point the worker and the tray icon are still null, which Shutdown's null
                // checks allow for; Shutdown then ends the process.
                Shutdown();
                return;
            }
            try
            {
                _notifyIcon = new NotifyIcon();
                _notifyIcon.Icon = _disconnectedIcon;
                _notifyIcon.Visible = true;
                // A left click toggles the main window through ShowMain, while the menu's Open
                // entry uses OpenMain, which never hides it.
                _notifyIcon.Click += (object sender, EventArgs args) => { ShowMain(); };
                _notifyIcon.ContextMenu = new ContextMenu(new[] {
                    new MenuItem(Resource.ContextMenuOpen, (object sender, EventArgs args) => { OpenMain(); }),
                    new MenuItem(Resource.ContextMenuHistory, (object sender, EventArgs args) => { ShowHistory(); }),
                    new MenuItem(Resource.ContextMenuSettings, (object sender, EventArgs args) => { ShowSettings(); }),
                    new MenuItem(Resource.ContextMenuExit, (object sender, EventArgs args) => { Shutdown(); }),
                });

                // The logger is created before the connections and managers because their
                // constructors take it.
                _logger = new Log4NetLogger();
                _usb2Lin = new Usb2Lin(_logger);

                // Support for Win 8 and higher for Bluetooth
                // https://en.wikipedia.org/wiki/List_of_Microsoft_Windows_versions
                if (Environment.OSVersion.Version.Major > 6 ||
                   (Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor >= 2)) {
                    _ble2Lin = new Bluetooth2Lin(_logger);
                }

                _dataManager = new DataManager();
                _settingsManager = new SettingsManager(_logger);
                // The schedule manager is passed as null here because its own constructor needs
                // this worker; it is attached by SetScheduleManager once it exists, before Run is
                // called.
                _applicationWorker = new ApplicationWorker(_ble2Lin, _usb2Lin, _logger, _dataManager, null, _settingsManager);
                
                _scheduleManager = new ScheduleManager(new IdleTime(), _settingsManager, _applicationWorker, _dataManager);
                // Schedule messages reach the user through the notification window.
                _scheduleManager.ShowMessageEvent += new ShowMessageDelegate(ShowNotificationWindow);
                _applicationWorker.SetScheduleManager(_scheduleManager);
                
                // Initialize BLE or USB2Lin
                _applicationWorker.Run();

                // Update icon when connection changes
                TableManager.TableConnected += (ITable t) => { _notifyIcon.Icon = _connectedIcon; };
                // The tray icon shows whichever of these two events fired last, starting from the
                // disconnected icon set above.
                TableManager.TableRemoved += (ITable t) => { _notifyIcon.Icon = _disconnectedIcon; };

                // Unhandled exceptions are only logged; the handler does not keep the process
                // alive.
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            }
            catch (Exception e)
            {
                // A failure here is logged and construction still completes, so every field
                // assigned after the failing step stays null.
                Logger.Error(typeof(ApplicationManager), "Failed to start application", e);
            }
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Error(typeof(ApplicationManager), "Unhandled exception", (Exception)e.ExceptionObject);
        }

        #region Handling windows
        /// <summary>
        /// Dispatcher.Invoke is synchronous, so the caller, such as the schedule manager's event,
        /// waits until the window is shown. The window is built once with the first activity and
        /// length; later calls pass the new values through its view model's NewActivity.
        /// </summary>
        public void ShowNotificationWindow(ActivityCategory newActivity, TimeSpan activityLength)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (_notificationWindow == null)
                    {
                        _notificationWindow = _windowsFactory.CreateNotificationWindow(this.ScheduleManager, this.SettingsManager, this.TableManager, newActivity, activityLength);
                    }

                    // The notification appears without taking focus from the window the user is
                    // working in.
                    _notificationWindow.ShowActivated = false;
                    ((INotificationWindow)_notificationWindow).ViewModel.NewActivity(newActivity, activityLength);

                    _notificationWindow.Show();
                }
                catch (Exception ex)
                {
                    Logger.Error(typeof(ApplicationManager), "Failed to show notification window", ex);
                }
            });
        }

        /// <summary>
        /// The window object is kept, so the next ShowNotificationWindow reuses it.
        /// </summary>
        public void HideNotificationWindow()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (_notificationWindow != null)
                    {
                        _notificationWindow.Hide();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(typeof(ApplicationManager), "Failed to hide notification window", ex);
                }
            });
        }

        /// <summary>
        /// Acts as a toggle for the tray icon click: a minimized window is restored, a visible one
        /// is hidden, and a hidden one is shown and activated.
        /// </summary>
        public void ShowMain()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (_mainWindow == null)
                    {
                        _mainWindow = _windowsFactory.CreateMainWindow();
                    }
                    if (_mainWindow.WindowState == System.Windows.WindowState.Minimized)
                    {
                        _mainWindow.WindowState = System.Windows.WindowState.Normal;
                    }
                    else if(_mainWindow.IsVisible){
                        // HideMain calls Dispatcher.Invoke again; from the dispatcher thread that
                        // call runs inline rather than waiting in the queue.
                        HideMain();
                    }
                    else{
                        // Kept out of the taskbar, so the tray icon is the way back to it.
                        _mainWindow.ShowInTaskbar = false;
                        _mainWindow.Show();
                        _mainWindow.Activate();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(typeof(ApplicationManager), "Failed to show main window", ex);
                }
            });
        }

        /// <summary>
        /// Unlike ShowMain, this never hides the window: a minimized or visible window is set to
        /// Normal, and only a hidden window is shown and activated. For example, a visible window
        /// that is already Normal is left as it is and is not activated.
        /// </summary>
        public void OpenMain()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (_mainWindow == null)
                    {
                        _mainWindow = _windowsFactory.CreateMainWindow();
                    }
                    if (_mainWindow.WindowState == System.Windows.WindowState.Minimized || _mainWindow.IsVisible )
                    {
                        _mainWindow.WindowState = System.Windows.WindowState.Normal;
                    }else{
                        _mainWindow.ShowInTaskbar = false;
                        _mainWindow.Show();
                        _mainWindow.Activate();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(typeof(ApplicationManager), "Failed to show main window", ex);
                }
            });
        }

        public void HideMain()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (_mainWindow != null)
                    {
                        _mainWindow.Hide();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(typeof(ApplicationManager), "Failed to hide main window", ex);
                }
            });
        }

        /// <summary>
        /// Owner is reassigned on every call so the settings window follows the current main
        /// window, which is null if the main window was never created.
        /// </summary>
        public void ShowSettings()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (_settingsWindow == null) { _settingsWindow = _windowsFactory.CreateSetupWindow(); }
                    _settingsWindow.Owner = _mainWindow;
                    _settingsWindow.UpdateLayout();

                    _settingsWindow.ShowInTaskbar = false;
                    // Show is modeless and returns at once, unlike the connection and terms
                    // dialogs.
                    _settingsWindow.Show();
                    
                }
                catch (Exception ex)
                {
                    Logger.Error(typeof(ApplicationManager), "Failed to show settings window", ex);
                }
            });
        }

        public void HideSettings()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (_settingsWindow != null)
                    {
                        _settingsWindow.Hide();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(typeof(ApplicationManager), "Failed to hide settings window", ex);
                }
            });
        }

        /// <summary>
        /// On OS versions below 6.2 this does nothing, matching the constructor, which creates no
        /// Bluetooth connection there.
        /// </summary>
        public void ShowConnection()
        {
            // Support for Win 8 and higher for Bluetooth
            // https://en.wikipedia.org/wiki/List_of_Microsoft_Windows_versions
            if (Environment.OSVersion.Version.Major > 6 ||
                (Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor >= 2)) {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        if (_connectionWindow == null)
                        {
                            _connectionWindow = _windowsFactory.CreateConnectionWindow();
                        }

                        _connectionWindow.Owner = _settingsWindow;
                        _connectionWindow.UpdateLayout();

                        // The shared connection view model, if one exists, is reinitialized and
                        // refreshed each time before the dialog opens.
                        var connectionView = ConnectionPageViewModel.getInstance();
                        if (connectionView != null)
                        {
                            connectionView.Init();
                            connectionView.UpdateUI();
                        }

                        _connectionWindow.ShowInTaskbar = false;
                        // ShowDialog blocks until the dialog is closed or hidden, and because the
                        // call is made through Dispatcher.Invoke, the calling thread waits as
                        // well.
                        _connectionWindow.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(typeof(ApplicationManager), "Failed to show connection window", ex);
                    }
                });
            }
        }

        public void HideConnection()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (_connectionWindow != null)
                    {
                        _connectionWindow.Hide();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(typeof(ApplicationManager), "Failed to hide connection window", ex);
                }
            });
        }

        /// <summary>
        /// Shown as a modal dialog owned by the connection window and centered on it.
        /// </summary>
        public void ShowTermsAndCondition()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (_termsAndConditionWindow == null) { _termsAndConditionWindow = _windowsFactory.CreateTermsAndConditionWindow(this.SettingsManager); }
                    _termsAndConditionWindow.UpdateLayout();
                    _termsAndConditionWindow.Owner = _connectionWindow;
                    _termsAndConditionWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    _termsAndConditionWindow.ShowInTaskbar = false;
                    _termsAndConditionWindow.ShowDialog();
                }
                catch (Exception ex)
                {
                    Logger.Error(typeof(ApplicationManager), "Failed to show terms and condition window", ex);
                }
            });
        }

        public void HideTermsAndCondition()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (_termsAndConditionWindow != null)
                    {
                        _termsAndConditionWindow.Hide();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(typeof(ApplicationManager), "Failed to hide terms and condition window", ex);
                }
            });
        }    

        /// <summary>
        /// Modeless, like the settings window; the history window gets the same data and settings
        /// managers the rest of the application uses.
        /// </summary>
        public void ShowHistory()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (_historyWindow == null)
                    {
                        _historyWindow = _windowsFactory.CreateHistoryWindow(_dataManager, _settingsManager);
                    }
                    
                    _historyWindow.ShowInTaskbar = false;
                    _historyWindow.Show();
                    
                }
                catch (Exception ex)
                {
                    Logger.Error(typeof(ApplicationManager), "Failed to show history window", ex);
                }
            });
        }

        public void HideHistory()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (_historyWindow != null)
                    {
                        _historyWindow.Hide();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(typeof(ApplicationManager), "Failed to hide history window", ex);
                }
            });
        }
        #endregion

        /// <summary>
        /// On first run the connection dialog is shown first, and since it is modal, the settings
        /// window opens only after it closes; on OS versions below 6.2 only the settings window
        /// opens.
        /// </summary>
        public void StartUp()
        {
            if (!_settingsManager.IsConfigured())
            {
                ShowConnection();
                ShowSettings();
            }
        }

        /// <summary>
        /// The tray icon is hidden first, then the worker is disposed, and all windows except the
        /// main one are hidden before the WPF application shuts down.
        /// </summary>
        public void Shutdown()
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
            }
            if (_applicationWorker != null)
            {
                _applicationWorker.Dispose();
            }
            
            HideTermsAndCondition();
            HideConnection();
            HideHistory();
            HideNotificationWindow();
            HideSettings();

            Application.Current.Shutdown();
            // Environment.Exit ends the process with code 0 at once, so no code after a Shutdown
            // call runs.
            Environment.Exit(0);
        }

        /// <summary>
        /// Based on the current region setting, not on the UI culture.
        /// </summary>
        public bool IsMetric()
        {
            return System.Globalization.RegionInfo.CurrentRegion.IsMetric;
        }
    }
}
