/*
 * Keeps at most one desk connection open and turns the desk's position into sitting and standing
 * records. The constructor builds two looping threads that Run starts. The connection thread calls
 * UpdateConnectionDevices, which prefers a newly found USB device, falls back to the configured
 * Bluetooth device, and then initializes or polls the connected table. The data thread calls
 * UpdateDataModel, a three-state machine that creates and extends activities through the data
 * manager. Both threads and the power-mode handler share _tables and _internalState under
 * _lockObject, the suspended flag pauses both loops while the system sleeps, and Dispose ends the
 * loops and disposes the connected tables.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SitStand
{
    /// <summary>
    /// Represents the MainForm worker that communicates with the T-Desk and mananges the data model.
    /// Call Run() when ready to run worker. Call Dispose() when finished.
    /// </summary>
    public class ApplicationWorker : ITableManager
    {
        /// <summary>
        /// Raised from the connection thread while _lockObject is held, once for each table added
        /// to _tables.
        /// </summary>
        public event TableConnectedDelegate TableConnected;
        /// <summary>
        /// Raised once for each table taken out of _tables: after it has been disposed on the
        /// connection-pass and Dispose paths, and before disposal on the suspend path.
        /// </summary>
        public event TableRemovedDelegate TableRemoved;

        /// <summary>
        /// Default constructor for ApplicationWorker.
        /// </summary>
        /// <param name="bleConnection">Reference to Communication2Lin class for bluetooth connection handling.</param>
        /// <param name="usbConnection">Reference to Communication2Lin class for usb connection handling.</param>
        /// <param name="logger">Reference to logger class.</param>
        /// <param name="dataManager">Reference to datamanager class.</param>
        /// <param name="scheduleManager">Reference to schedulemanager class.</param>
        /// <param name="settingsManager">Reference to settingsmanager class.</param>
        public ApplicationWorker(IConnection2Lin bleConnection, IConnection2Lin usbConnection, ILogger logger, IDataManager dataManager, IScheduleManager scheduleManager,
            ISettingsManager settingsManager) :
            this(bleConnection, usbConnection, logger, dataManager, scheduleManager, settingsManager, null, null)
        {
        }

        /// <param name="bleConnection">Reference to Communication2Lin class for bluetooth connection handling.</param>
        /// <param name="usbConnection">Reference to Communication2Lin class for usb connection handling.</param>
        /// <param name="logger">Reference to logger class.</param>  
        /// <param name="dataManager">Reference to datamanager class.</param>
        /// <param name="scheduleManager">Reference to schedulemanager class.</param>
        /// <param name="settingsManager">Reference to settingsmanager class.</param>
        /// <param name="connectedDelegate">Event handler/delegate for when connecting to the table.</param>
        /// <param name="removedDelegate">Event handler/delegate for when the table is being removed.</param>
        public ApplicationWorker(IConnection2Lin bleConnection, IConnection2Lin usbConnection, ILogger logger, IDataManager dataManager, IScheduleManager scheduleManager,
            ISettingsManager settingsManager, TableConnectedDelegate connectedDelegate, TableRemovedDelegate removedDelegate) : 
            this(bleConnection, usbConnection, logger, dataManager, scheduleManager, settingsManager, connectedDelegate, removedDelegate, 200, 1000)
        {
        }
       
        /// <summary>
        /// Connected tables, shared by both worker threads and the power-mode handler and changed
        /// only under _lockObject. Every connection pass leaves at most one table in it, because
        /// each addition is followed by RemoveAllOtherConnectedTables.
        /// </summary>
        private readonly List<ITable> _tables = new List<ITable>();
       
        /// <summary>
        /// Cleared by Dispose. Both thread loops test it at the top of each pass, so a loop ends
        /// only after finishing its current pass and sleep. It is volatile so each thread sees the
        /// change.
        /// </summary>
        private volatile bool _running = true;
        private readonly object _lockObject = new object();
        /// <summary>
        /// The main constructor always replaces these initializer values with its arguments; the
        /// shorter constructors pass the same 200 and 1000 milliseconds.
        /// </summary>
        private readonly int _connectionUpdateInterval = 200;
        private readonly int _dataUpdateInterval = 1000;

        /// <summary>
        /// The ApplicationWorker constructor, run Run() when ready to run worker.
        /// </summary>
        /// <param name="bleConnection">Reference to Communication2Lin class for bluetooth connection handling.</param>
        /// <param name="usbConnection">Reference to Communication2Lin class for usb connection handling.</param>
        /// <param name="logger">Reference to logger class.</param>  
        /// <param name="dataManager">Reference to datamanager class.</param>
        /// <param name="scheduleManager">Reference to schedulemanager class.</param>
        /// <param name="settingsManager">Reference to settingsmanager class.</param>
        /// <param name="connectedDelegate">Event handler/delegate for when connecting to the table.</param>
        /// <param name="removedDelegate">Event handler/delegate for when the table is being removed.</param>
        /// <param name="usbUpdateInterval">How often communication with the T-desk is made, in milliseconds.</param>
        /// <param name="dataUpdateInterval">How often data analizing occurs, in milliseconds.</param>
        public ApplicationWorker(IConnection2Lin bleConnection, IConnection2Lin usbConnection, ILogger logger, IDataManager dataManager, IScheduleManager scheduleManager, ISettingsManager settingsManager,
            TableConnectedDelegate connectedDelegate, TableRemovedDelegate removedDelegate,
            int usbUpdateInterval, int dataUpdateInterval)
        {
            // Windows 8 and later report at least 6.2. For example, 10.0 passes the first test and
            // 6.3 passes the second, while 6.1 fails both. So only older systems may pass a null
            // Bluetooth connection.
            if (Environment.OSVersion.Version.Major > 6 || (Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor >= 2))
            {
                if (bleConnection == null)
                    throw new ArgumentNullException("ble");
            }

            if (usbConnection == null)
                throw new ArgumentNullException("usb");

            if (logger == null)
                throw new ArgumentNullException(nameof(logger));

            if (dataManager == null)
                throw new ArgumentNullException(nameof(dataManager));

            if (settingsManager == null)
                throw new ArgumentNullException(nameof(settingsManager));

            // Zero or negative intervals are rejected because each one becomes the Thread.Sleep
            // length between loop passes.
            if (usbUpdateInterval <= 0)
                throw new ArgumentException("usbUpdateInterval should be > 0");

            if (dataUpdateInterval <= 0)
                throw new ArgumentException("dataUpdateInterval should be > 0");

            //We want to stop communicating with the T-desk when the OS suspends.
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

            if (Environment.OSVersion.Version.Major > 6 || (Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor >= 2)) //>= Windows 8
            {
                // On earlier systems _bleConnection stays null, so Ble2Lin returns null there.
                _bleConnection = bleConnection;
            } 

            _usbConnection = usbConnection;
            _logger = logger;
            _dataManager = dataManager;
            // May be null here. Run checks it before starting, since UpdateDataModel calls
            // _scheduleManager.IsIdle on every pass.
            _scheduleManager = scheduleManager;
            _settingsManager = settingsManager;
            _connectionUpdateInterval = usbUpdateInterval;
            _dataUpdateInterval = dataUpdateInterval;

            // The handlers are subscribed before the threads run, so the first table found already
            // reaches them.
            if (connectedDelegate != null)
                TableConnected += connectedDelegate;

            if (removedDelegate != null)
                TableRemoved += removedDelegate;

            // Connection loop: one pass every _connectionUpdateInterval milliseconds, skipped
            // while suspended. The thread is only created here; Run starts it.
            _connectionThread = new Thread(() => {
                while (_running == true)
                {
                    try
                    {
                        // suspended is set by the power-mode handler on another thread; while it
                        // is true the loop only sleeps.
                        if(suspended == false)
                            UpdateConnectionDevices();

                        Thread.Sleep(_connectionUpdateInterval);
                    }
                    catch (Exception ex)
                    {
                        // An exception skips that pass's sleep, so the next pass begins at once,
                        // and the loop keeps running until _running is cleared. A failing logger
                        // is ignored so it cannot end the thread.
                        try
                        {
                            _logger.Error(typeof(ApplicationWorker), "Unexpected exception in ApplicationWorker", ex);
                        }
                        catch (Exception)
                        {
                            //if this fails there is not much to do.
                        }
                    }
                };
            });

            // Data loop: runs UpdateDataModel once per _dataUpdateInterval milliseconds, but only
            // when the settings report the application as configured and the system is not
            // suspended.
            _dataThread = new Thread(() => {
                while (_running == true)
                {
                    try
                    {
                        if (_settingsManager.IsConfigured() == true && suspended == false)
                            UpdateDataModel();

                        Thread.Sleep(_dataUpdateInterval);
                    }
                    catch (Exception ex)
                    {
                        // Same handling as the connection loop: log the error, skip the sleep and
                        // carry on.
                        try
                        {
                            _logger.Error(typeof(ApplicationWorker), "Unexpected exception in ApplicationWorker", ex);
                        }
                        catch (Exception)
                        {
                            //if this fails there is not much to do.
                        }
                    }
                };
            });
        }

        /// <summary>
        /// Created in the constructor and started once by Run; Dispose waits only on
        /// _connectionThread.
        /// </summary>
        readonly Thread _connectionThread;
        readonly Thread _dataThread;

        /// <summary>
        /// Run this method to start worker threads.
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public void Run()
        {
            // The constructor allows a null schedule manager, so one must be supplied there or
            // through SetScheduleManager before this call. Calling Run a second time makes
            // Thread.Start throw, because a thread can be started only once.
            if (_scheduleManager == null)
                throw new InvalidOperationException("_scheduleManager is null");

            _connectionThread.Start();
            _dataThread.Start();
        }

        /// <summary>
        /// True from a Suspend power event until the next event of any other mode; both loops read
        /// it without taking the lock.
        /// </summary>
        bool suspended = false;

        /// <summary>
        /// Don't communication with the T-desk when the OS suspends.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Any mode other than Suspend, such as Resume, clears the flag and lets both loops
            // work again. No table is reopened here; the next connection pass finds the device
            // afresh.
            suspended = e.Mode == PowerModes.Suspend;

            if(e.Mode == PowerModes.Suspend)
            {
                // Held so no connection or data pass sees a half-cleared list. Every table is
                // first reported as removed, then disposed with its errors ignored, and then the
                // list is emptied.
                lock (_lockObject)
                {
                    _tables.ForEach(t => OnTableRemoved(t));

                    _tables.ForEach(t =>
                    {
                        try
                        {
                            t.Dispose();
                        }
                        catch (Exception) { /* Don't throw while closing down */ };
                    });

                    _tables.Clear();
                }
            }
        }

        /// <summary>
        /// Set schedule manager. 
        /// </summary>
        /// <param name="scheduleManager"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public void SetScheduleManager(IScheduleManager scheduleManager)
        {
            // Null is rejected here even though the constructor accepts it, so once a schedule
            // manager is set it can never be cleared again.
            if (scheduleManager == null)
                throw new ArgumentNullException(nameof(scheduleManager));

            _scheduleManager = scheduleManager;
        }

        /// <summary>
        /// Update connected tables that have been initialized.
        /// </summary>
        private void UpdateConnectedTables()
        {
            // Failed tables are collected and removed after the loop, because List<T>.ForEach
            // throws if the list changes while it runs.
            List<ITable> removedDevices = new List<ITable>();

            _tables.ForEach(t =>
            {
                try
                {
                    // A new table is initialized on its first pass and only polled with UpdateData
                    // from the next pass on.
                    if (t.IsInitialized() == false)
                    {
                        t.Initialize();
                    }
                    else
                    {
                        t.UpdateData();

                        // Only tables on a Usb2Lin connection get PulseCommand. For them, a
                        // pending move request is sent at most once per connection pass, which is
                        // every 200 ms by default.
                        if (t.Connection2Lin is Usb2Lin)
                        {
                            t.TableController.PulseCommand(); //USB need PulseCommand for USB handling.
                        }
                    }
                }
                catch (ConnectionException ex)
                {
                    // Only ConnectionException removes a table. Any other exception leaves the
                    // ForEach and reaches the connection loop's catch, so tables after the failing
                    // one are not updated on that pass.
                    try
                    {
                        _logger.Warn(typeof(ApplicationWorker), "Exception while communicating with Connection2Lin, removing device", ex);
                        removedDevices.Add(t);
                    }
                    finally
                    {
                        t.Dispose();
                    }
                }
            });

            // Each removed table, already disposed above, is taken out of _tables and then
            // reported through TableRemoved.
            removedDevices.ForEach(t => {
                _tables.Remove(t);
                OnTableRemoved(t);
            });
        }

        /// <summary>
        /// Removes all but one connected table.
        /// Usefull during USB usage as we will end up with one table per connected table.
        /// </summary>
        /// <param name="table"></param>
        private void RemoveAllOtherConnectedTables(ITable table)
        {
            // Every other table is disposed and reported before the list is filtered. Comparison
            // is by reference, so only the given instance survives.
            _tables.ForEach(tbl => {
                if (tbl != table) { 
                    tbl.Dispose();
                    OnTableRemoved(tbl);
                }
            });
            _tables.RemoveAll(tbl => tbl != table);
        }

        /// <summary>
        /// Remove all connected tables.
        /// </summary>
        private void RemoveAllConnectedTables()
        {
            // Used when no USB device is present and no Bluetooth device is configured, when
            // the known Bluetooth table reports status 0, and by Dispose.
            _tables.ForEach(tbl =>
            {
                tbl.Dispose();
                OnTableRemoved(tbl);
            });
            _tables.Clear();
        }

        /// <summary>
        /// Add connected USB table.
        /// </summary>
        /// <param name="noNewTable">Returns true if already connected (no update)</param>
        /// <returns></returns>
        private ITable AddNewUSBConnectedTable(out bool noNewTable)
        {
            // noNewTable becomes true only when devices were found and every one of them is
            // already in _tables. No devices, a failed open or an exception all return null with
            // noNewTable false, which lets the caller try Bluetooth.
            noNewTable = false;

            try
            {
                DeviceDesc[] devices = _usbConnection.FindAllCalvoroDevices();
                if (devices != null && devices.Length > 0)
                {
                    List<string> newDeviceList = new List<string>();

                    //Find devices not alreadt connected
                    foreach (DeviceDesc device in devices)
                    {
                        // Example: devices A and B with only A connected gives newDeviceList [B];
                        // with both connected the list is empty and the method returns early.
                        if (!_tables.Select(t => t.Device).Contains(device.deviceId))
                        {
                            newDeviceList.Add(device.deviceId);
                        }
                    }

                    //No new devices?
                    if (newDeviceList.Count() == 0)
                    {
                        noNewTable = true;
                        return null;
                    }

                    //Try to connect with a new table
                    foreach (string device in newDeviceList)
                    {
                        // Devices are tried in order and the first one that opens is used; any
                        // remaining devices wait for a later pass.
                        Table table = new Table(_usbConnection, device, _logger, _settingsManager);

                        bool tableOpened = false;
                        try
                        {
                            table.OpenDevice();
                            tableOpened = true;
                        }
                        catch (ConnectionException)
                        {
                            //Does not really matter as we als allow Bluetooth connection.
                            _logger.Warn(typeof(ApplicationWorker), "Exception while opening connection to Usb2Lin, removing device");
                        }

                        if (tableOpened)
                        {
                            // The controller is not kept here: its constructor stores itself on
                            // the table, and UpdateConnectedTables later uses it for PulseCommand.
                            new TableController(table);
                            new ErrorCodeHandler(table);

                            _tables.Add(table);

                            OnTableConnected(table);
                            // The caller then removes every other table, so a newly opened USB
                            // device replaces whatever was connected before.
                            return table;
                        }

                        table.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(typeof(ApplicationWorker), "Unexpected exception while searching for new Usb2Lin devices", ex);
            }

            return null;
        }

        /// <summary>
        /// Add connected BLE table.
        /// </summary>
        /// <returns></returns>
        private ITable AddNewBLEConnectedTable()
        {
            try
            {
                // Only the single device stored in the settings is considered; no Bluetooth search
                // happens here.
                DeviceDesc device = _settingsManager.BluetoothDevice;
                if (device != null)
                {
                    if (!_tables.Select(t => t.Device).Contains(device.deviceId))
                    {
                        Table table = new Table(_bleConnection, device.deviceId, _logger, _settingsManager);

                        bool tableOpened = false;
                        try
                        {
                            table.OpenDevice();
                            // This two-second wait runs on the connection thread while the caller
                            // holds _lockObject, so a data pass also waits for it.
                            Thread.Sleep(new TimeSpan(0, 0, 0, 2)); //It takes some time before all bonded apis are available.
                            // A status of 0 counts as not opened: no table is added, and this one
                            // is disposed.
                            uint status = table.Connection2Lin.ReadStatus(true);
                            if (status != 0)
                                tableOpened = true;
                        }
                        catch (ConnectionException ex)
                        {
                            _settingsManager.BluetoothDevice = null; //The T-desk might have moved out of range. Reestablish connection.
                            // Because the setting is now cleared, a later pass that finds no new
                            // USB device removes all tables instead of retrying this device.
                            _logger.Warn(typeof(ApplicationWorker), "Exception while opening connection to BleDevice", ex);
                        }

                        if (tableOpened)
                        {
                            new TableController(table);
                            new ErrorCodeHandler(table);

                            _tables.Add(table);

                            OnTableConnected(table);
                            return table;
                        }

                        table.Dispose();
                    }
                    else
                    {
                        // The device is already connected. If it reports status 0, every table is
                        // dropped, so on the next pass its id is no longer listed and the open
                        // path above runs again.
                        foreach (var t in _tables)
                        {
                            if (t.Device == device.deviceId)
                            {
                                uint status = t.Connection2Lin.ReadStatus(false);
                                if (status == 0) //One the table has been turned off and on again, we need to remove the table and connecte new.
                                {
                                    RemoveAllConnectedTables();
                                    break;
                                }
                            }
                        }
                    }
                }

              
            }
            catch (Exception ex)
            {
                _logger.Error(typeof(ApplicationWorker), "Unexpected exception while searching for new Bluetooth devices", ex);
            }

            // Null is returned both when no table was added and after the already-connected check.
            return null;
        }

        /// <summary>
        /// Update connection devices.
        /// </summary>
        private void UpdateConnectionDevices()
        {
            // The whole pass runs under the lock shared with the data thread and the power-mode
            // handler. If a new USB table opens, it replaces all others. If every USB device is
            // already connected, nothing is added or removed and Bluetooth is not tried. Otherwise
            // all tables are dropped when no Bluetooth device is set, and when one is set, a newly
            // opened Bluetooth table replaces the rest.
            lock (_lockObject)
            {
                bool noNewTable;
                ITable table = AddNewUSBConnectedTable(out noNewTable);
                if (table != null)
                {
                    RemoveAllOtherConnectedTables(table);
                }
                //No new USB Table
                else if (noNewTable == false)
                {
                    //No bluetooth connection?
                    if (_settingsManager.BluetoothDevice == null)
                    {
                        //Remove existing tables.
                        RemoveAllConnectedTables();
                    }
                    else
                    {
                        table = AddNewBLEConnectedTable();
                        if (table != null)
                        {
                            RemoveAllOtherConnectedTables(table);
                        }
                    }
                }
                // Runs on every pass whichever branch was taken, so a table added above is
                // initialized in this same pass.
                UpdateConnectedTables();
            }
        }
        
        /// <summary>
        /// Returns a list of connected tables.
        /// </summary>
        /// <returns></returns>
        /// 
        public IReadOnlyList<ITable> GetTables() => _tables;

        /// <summary>
        /// Return true if any connected tables.
        /// </summary>
        /// <returns></returns>
        public bool AnyTables() => _tables.Any();

        /// <summary>
        /// The internal statemachine is used to monitor the processing on the DataModel.
        /// </summary>
        enum StateMachineEnum
        {
            /// <summary>
            /// Idle covers both a schedule that reports idle and having no table; the two connected
            /// states name the kind of the activity currently being extended.
            /// </summary>
            IdleOrDisconnected, 
            ConnectedStanding,
            ConnectedSitting
        }

        /// <summary>
        /// Changed only by UpdateDataModel under _lockObject, and kept across passes so each pass
        /// compares against the previous one.
        /// </summary>
        private StateMachineEnum _internalState = StateMachineEnum.IdleOrDisconnected;

        /// <summary>
        /// The method performs analysis on the activites and add new when applicable.
        /// </summary>
        private void UpdateDataModel()
        {
            // Each pass either extends the latest activity to now or closes it and opens the other
            // kind. Example with the default 1000 ms: standing seen at 0 s creates an activity
            // from 0 to 0.1 s. Passes at 1 s and 2 s move its end to 1 s and 2 s. Sitting seen at
            // 3 s ends it at 3 s and starts a sitting activity at 3 s.
            lock (_lockObject)
            {
                switch (_internalState)
                {
                    case StateMachineEnum.IdleOrDisconnected:
                        {
                            // Only the first table is ever read. Leaving idle also needs a valid
                            // position; the connected states do not check IsPositionValid again.
                            if (_scheduleManager.IsIdle() == false && _tables.Any() == true && _tables[0].IsPositionValid() == true)
                            {
                                if (_tables[0].IsInStandingPosition())
                                {
                                    // A new activity starts 100 ms long, and later passes stretch
                                    // its end through UpdateLatestActivityEndTime.
                                    _dataManager.CreateActivity(ActivityCategory.Standing, DateTime.Now, DateTime.Now.AddMilliseconds(100), _settingsManager.WeightInKg, 0);
                                    _internalState = StateMachineEnum.ConnectedStanding;
                                }
                                else
                                {
                                    _dataManager.CreateActivity(ActivityCategory.Sitting, DateTime.Now, DateTime.Now.AddMilliseconds(100), _settingsManager.WeightInKg, 0);
                                    _internalState = StateMachineEnum.ConnectedSitting;
                                }
                            }
                        }
                        break;

                    case StateMachineEnum.ConnectedStanding:
                        {
                            // A schedule reporting idle, or the loss of all tables, ends the
                            // activity at now, returns to idle and calls ResetActivities.
                            if (_scheduleManager.IsIdle() == true || _tables.Any() == false)
                            {
                                UpdateLatestActivityEndTime();
                                _internalState = StateMachineEnum.IdleOrDisconnected;
                                _dataManager.ResetActivities();
                            }
                            else
                            {
                                if (_tables[0].IsInStandingPosition() == true)
                                {
                                    UpdateLatestActivityEndTime();
                                }
                                else
                                {
                                    // The standing activity is closed at now before the sitting
                                    // one starts at the same instant.
                                    UpdateLatestActivityEndTime();
                                    _dataManager.CreateActivity(ActivityCategory.Sitting, DateTime.Now, DateTime.Now.AddMilliseconds(100), _settingsManager.WeightInKg, 0);
                                    _internalState = StateMachineEnum.ConnectedSitting;
                                }
                            }
                        }
                        break;

                    case StateMachineEnum.ConnectedSitting:
                        {
                            if (_scheduleManager.IsIdle() == true || _tables.Any() == false)
                            {
                                UpdateLatestActivityEndTime();
                                _internalState = StateMachineEnum.IdleOrDisconnected;
                                _dataManager.ResetActivities();
                            }
                            else
                            {
                                if (_tables[0].IsInStandingPosition() == true)
                                {
                                    // Mirror of the standing case: close the sitting activity at
                                    // now, then open a standing one.
                                    UpdateLatestActivityEndTime();
                                    _dataManager.CreateActivity(ActivityCategory.Standing, DateTime.Now, DateTime.Now.AddMilliseconds(100), _settingsManager.WeightInKg, 0);
                                    _internalState = StateMachineEnum.ConnectedStanding;
                                }
                                else
                                {
                                    UpdateLatestActivityEndTime();
                                }
                            }
                        }
                        break;
                }
            }            
        }

        /// <summary>
        /// Method that updates the endtime of an activity.
        /// </summary>
        private void UpdateLatestActivityEndTime()
        {
            // Does nothing when the data manager has no activity; otherwise the end time becomes
            // now and the activity is written back through UpdateActivity.
            Activity a = _dataManager.GetLastestActivity();
            if (a != null)
            {
                a.EndTime = DateTime.Now;
                _dataManager.UpdateActivity(a);
            }
        }

        /// <summary>
        /// Updater for TableConnected.
        /// </summary>
        /// <param name="table"></param>
        private void OnTableConnected(ITable table) => TableConnected?.Invoke(table);

        /// <summary>
        /// Updater for TableRemoved.
        /// </summary>
        /// <param name="table"></param>
        private void OnTableRemoved(ITable table) => TableRemoved?.Invoke(table);

        /// <summary>
        /// Property for Ble2Lin connection.
        /// </summary>
        public IConnection2Lin Ble2Lin => _bleConnection;

        /// <summary>
        /// Property for Usb2Lin connection.
        /// </summary>
        public IConnection2Lin Usb2Lin => _usbConnection;

        private readonly ILogger _logger;
        private readonly IDataManager _dataManager;
        /// <summary>
        /// Not readonly because SetScheduleManager can replace it after construction.
        /// </summary>
        private IScheduleManager _scheduleManager;
        private readonly ISettingsManager _settingsManager;
        private readonly IConnection2Lin _usbConnection;
        /// <summary>
        /// Null on systems before Windows 8, where the constructor does not store it.
        /// </summary>
        private readonly IConnection2Lin _bleConnection;

        /// <summary>
        /// Makes any second call to Dispose do nothing.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Cleanup
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed == false)
            {
                // Clearing _running ends both loops after their current pass. Join, where Run
                // started the loop, blocks until the connection loop finishes its pass and sleep,
                // which may include the two-second Bluetooth wait. The data thread is not waited
                // for. The connected tables are then disposed and reported removed.
                _running = false;
                SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
                if (_connectionThread.IsAlive)
                {
                    _connectionThread.Join();
                }

                lock (_lockObject)
                {
                    RemoveAllConnectedTables();
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Deconstructor - cleanup.
        /// </summary>
        ~ApplicationWorker()
        {
            // Runs the same shutdown steps as Dispose.
            Dispose(false);
        }
    }
}
