/*
 * Tracks one desk controller's height and memory positions and passes move commands to it through
 * an IConnection2Lin. Callers construct it, call OpenDevice, then Initialize to install the status
 * and error callbacks, and poll IsInitialized until the controller reports ready. Status words
 * carry the actuator position in their low 16 bits, divided by 10 here. TableHeight is that
 * position plus the configured offset, and each recomputation raises TableHeightChangedDelegate.
 * Methods that touch the connection share one lock and throw once disposed, while the Move*
 * methods instead drive TableController and then call PulseCommand.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SitStand
{
    public class Table : ITable, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Raised with this table after the height is recomputed, usually from inside _lockObject
        /// and on whatever thread delivered the status.
        /// </summary>
        public event TableHeightChangedDelegate TableHeightChangedDelegate;
        /// <summary>
        /// Raised only when ErrorCodeHandler reports that an incoming error buffer changed its
        /// state.
        /// </summary>
        public event TableErrorCodeChangedDelegate TableErrorCodeChangedDelegate;

        /// <summary>
        /// Returned by TableMidPoint while either memory position is unset (-1).
        /// </summary>
        public const int TableMidPointDefault = 254;

        /// <summary>
        /// Serializes connection access and state updates between callers and status callbacks.
        /// Monitor locks are reentrant, so event handlers on the same thread may call back in.
        /// </summary>
        private readonly object _lockObject = new object();

        private readonly IConnection2Lin _connection2Lin;
        private readonly string _deviceId;

        private readonly ILogger _logger;

        private readonly ISettingsManager _settingsManager;

        private bool _disposed = false;
        private bool _isInitialized = false;

        /// <summary>
        /// Target set by MoveToPosition and read by SendMoveToPositionMessage; -1 until the first
        /// MoveToPosition call.
        /// </summary>
        private int _position = -1;

        private double _tableOffset = 0.0;
        private double _tableHeight = 0.0;


        /// <summary>
        /// Sit and stand memory positions from settings, where -1 means unset. settingsUpdated
        /// refreshes them.
        /// </summary>
        private double _sitMemory = -1;
        private double _standMemory = -1;

        /// <summary>
        /// Status low word divided by 10; -1 until a reading has been taken.
        /// </summary>
        private int _actuatorPosition = -1;

        /// <summary>
        /// Set again on every OpenDevice, so the first IsInitialized check over Bluetooth after an
        /// open reports false once.
        /// </summary>
        private bool _firstInit = true;

        #region Public

        public Table(IConnection2Lin connection2Lin, string deviceId, ILogger logger, ISettingsManager settingsManager)
        {
            if (connection2Lin == null)
            {
                throw new ArgumentNullException("connection2Lin");
            }

            if (deviceId == null)
            {
                throw new ArgumentNullException("deviceId");
            }

            // An id made only of whitespace is rejected as well as an empty one.
            if (deviceId.Trim().Equals(""))
            {
                throw new ArgumentException("deviceId is empty");
            }

            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            if (settingsManager == null)
            {
                throw new ArgumentNullException("settingsManager");
            }

            _connection2Lin = connection2Lin;
            _deviceId = deviceId;
            _logger = logger;
            // The offset is read only here; settingsUpdated refreshes just the memory positions,
            // so later offset changes must come through the TableOffset setter.
            _tableOffset = settingsManager.GetTableOffset();
            _settingsManager = settingsManager;

            _settingsManager.SettingsChangedEvent += settingsUpdated;

            _sitMemory = settingsManager.TableMemoryPosition1;
            _standMemory = settingsManager.TableMemoryPosition2;
        }

        private void settingsUpdated()
        {
            _sitMemory = _settingsManager.TableMemoryPosition1;
            _standMemory = _settingsManager.TableMemoryPosition2;
        }

        public string Device
        {
            get { return _deviceId; }
        }

        /// <summary>
        /// Assigned from outside. While it is null, MoveToPosition, MoveUp, MoveDown and MoveStop
        /// do nothing.
        /// </summary>
        public TableController TableController
        {
            get;
            set;
        }

        public IConnection2Lin Connection2Lin
        {
            get { return _connection2Lin; }
        }

        /// <summary>
        /// Must be assigned before any error buffer arrives, because the error callback set in
        /// Initialize dereferences it without a null check.
        /// </summary>
        public IErrorCodeHandler ErrorCodeHandler
        {
            get;
            set;
        }

        public void OpenDevice()
        {
            lock (_lockObject)
            {
                if (_disposed)
                {
                    throw new System.ObjectDisposedException("Table");
                }

                _connection2Lin.OpenDevice(_deviceId);
                _firstInit = true;
            }
        }

        public void Initialize()
        {
            lock (_lockObject)
            {
                if (_disposed)
                {
                    throw new System.ObjectDisposedException("Table");
                }

                // Both callbacks are attached before _connection2Lin.Initialize() runs, so they
                // are in place for anything the connection delivers from then on.
                _connection2Lin.ErrorHandler = (buffer) =>
                {
                    bool changed = this.ErrorCodeHandler.HandleErrorCode(buffer);

                    if (changed)
                    {
                        TableErrorCodeChanged();
                    }
                };

                _connection2Lin.StatusHandler = (status) =>
                {
                    // Pushed status words go through UpdateData with the delivered value instead
                    // of a fresh device read.
                    UpdateData(status, true);
                };

                _connection2Lin.Initialize();
            }
        }

        public void CloseDevice()
        {
            lock (_lockObject)
            {
                if (_disposed)
                {
                    throw new System.ObjectDisposedException("Table");
                }

                _connection2Lin.CloseDevice();
            }
        }

        // -------------- Send messages ----------------- //

        public void SendMoveToPositionMessage()
        {
            lock (_lockObject)
            {
                if (_disposed)
                {
                    throw new System.ObjectDisposedException("Table");
                }

                if (!_connection2Lin.IsDeviceOpen())
                {
                    return;
                }

                // Only MoveToPosition writes _position. It is scaled by 10 here to match the raw
                // status units, so position 75 is sent as 750.
                int posMM = _position * 10;

                _connection2Lin.MoveToPosition((ushort)posMM);
            }
        }

        public void SendMoveUpMessage()
        {
            lock (_lockObject)
            {
                if (_disposed)
                {
                    throw new System.ObjectDisposedException("Table");
                }

                if (!_connection2Lin.IsDeviceOpen())
                {
                    return;
                }

                // Up and down are requested by passing fixed values to MoveToPosition instead of a
                // target height: 32768 here and 32767 for down.
                _connection2Lin.MoveToPosition(32768);
            }
        }

        public void SendMoveDownMessage()
        {
            lock (_lockObject)
            {
                if (_disposed)
                {
                    throw new System.ObjectDisposedException("Table");
                }

                if (!_connection2Lin.IsDeviceOpen())
                {
                    return;
                }

                _connection2Lin.MoveToPosition(32767);
            }
        }

        public void SendMoveStopMessage()
        {
            lock (_lockObject)
            {
                if (_disposed)
                {
                    throw new System.ObjectDisposedException("Table");
                }

                if (!_connection2Lin.IsDeviceOpen())
                {
                    return;
                }

                _connection2Lin.StopMovement();
            }
        }

        // ------------ Command commands -------------- //

        public void MoveToPosition(int position)
        {
            // Reads _connection2Lin without the lock. It does nothing when there is no controller
            // or the device is closed.
            if (null != TableController)
            {
                if (_connection2Lin.IsDeviceOpen())
                {
                    // The target is stored before the controller is told, so
                    // SendMoveToPositionMessage sees the new value.
                    _position = position;
                    TableController.MoveToPosition(position);
                    TableController.PulseCommand();
                }
            }
        }

        public void MoveUp()
        {
            if (null != TableController)
            {
                if (_connection2Lin.IsDeviceOpen())
                {
                    TableController.MoveUp();
                    TableController.PulseCommand();
                }
            }
        }

        public void MoveDown()
        {
            if (null != TableController)
            {
                if (_connection2Lin.IsDeviceOpen())
                {
                    TableController.MoveDown();
                    TableController.PulseCommand();
                }
            }
        }

        public void MoveStop()
        {
            if (null != TableController)
            {
                if (_connection2Lin.IsDeviceOpen())
                {
                    TableController.Stop();
                    TableController.PulseCommand();
                }
            }
        }

        // ---------------------------- //

        public bool IsInitialized()
        {
            // Once true, _isInitialized is never reset in this class, so later calls return at
            // once without locking or reading the device.
            if (!_isInitialized)
            {
                lock (_lockObject)
                {
                    if (!_connection2Lin.IsDeviceOpen())
                    {
                        return false;
                    }

                    var status = _connection2Lin.ReadStatus(false);

                    if (_connection2Lin is Bluetooth2Lin)
                    {
                        // HACK!  workaroung to get around bug where bluetooth wont initialize first time. 
                        if (_firstInit)
                        {
                            // The status just read is discarded, and the next call evaluates a
                            // fresh reading normally.
                            _isInitialized = false;
                            _firstInit = false;
                            return _isInitialized;
                        }
                    }

                    // The high word holds the readiness flags, and any of its low four bits marks
                    // the table initialized. For example, status 0x000102EE has flag 0x1 set and
                    // low word 0x02EE = 750, so the actuator position becomes 75.
                    var lstatus = status >> 16;
                    _isInitialized = (lstatus & 0x000F) != 0;

                    if (_isInitialized)
                    {
                        var position = (int)(status & 0x0000FFFF);
                        _actuatorPosition = position / 10;

                        // With a zero offset the height is not computed here and no event is
                        // raised; TableHeight waits for the next UpdateData.
                        if (!_tableOffset.Equals(0.0))
                        {
                            _tableHeight = _actuatorPosition + TableOffset;
                            TableHeightChanged();
                        }
                    }
                }
            }

            return _isInitialized;
        }

        // ----------------------------------- //
        // called when status updates come in  //
        public void UpdateData(uint currentStatus, bool useCurrentStatus)
        {
            lock (_lockObject)
            {
                if (!_connection2Lin.IsDeviceOpen())
                {
                    return;
                }

                uint status;
                if (useCurrentStatus)
                {
                    status = currentStatus;
                }
                else
                {
                    status = _connection2Lin.ReadStatus(false);

                    // Zero from a direct read is treated as no data and leaves all state
                    // untouched; a pushed status of zero is still processed.
                    if (0 == status)
                    {
                        return;
                    }
                }

                // Poll error code
                _connection2Lin.PollError();

                // Check the position
                var position = (int)(status & 0x0000FFFF);
                // Integer division drops the remainder, so raw 754 and 750 both give 75.
                _actuatorPosition = position / 10;

                // The event fires only when the height actually changes. Exact comparison works
                // because both sides are computed the same way from an int plus the same offset.
                if ((_actuatorPosition + TableOffset).Equals(_tableHeight))
                {
                    return;
                }

                _tableHeight = _actuatorPosition + TableOffset;
                TableHeightChanged();
            }
        }

        public double TableOffset 
        { 
            get
            {
                return _tableOffset;
            }
            set
            {
                // Negative or unchanged offsets are ignored. A new offset recomputes the height
                // from the last actuator position and raises the event, under the lock that
                // UpdateData takes.
                lock (_lockObject)
                {
                    if (value >= 0.0 && !value.Equals(_tableOffset))
                    {
                        _tableOffset = value;
                        _tableHeight = (_actuatorPosition + TableOffset);
                        TableHeightChanged();
                    }
                }
            }
        }

        public int ActuatorPosition 
        { 
            get
            {
                return _actuatorPosition;
            }
            set
            {
                // Negative values are ignored, so this setter cannot return the position to the
                // unset -1 marker.
                if (value >= 0)
                {
                    _actuatorPosition = value;
                }
            }
        }

        public double TableHeight 
        { 
            get
            {
                return _tableHeight;
            }
        }

        /// <summary>
        /// Gets the table midpoint position, this is half way between the two memory positions.
        /// </summary>
        public int TableMidPoint()
        {
            // Both memories must be set. The average is truncated, so sit 72 and stand 115 give
            // 93.
            if (_sitMemory > -1 && _standMemory > -1)
            {
                return (int)((_sitMemory + _standMemory) / 2);
            }

            return TableMidPointDefault;
        }

        /// <summary>
        /// Gets whether the table is currently above its midpoint position.
        /// </summary>
        public bool IsInStandingPosition()
        {                   
            // Compares the raw actuator position, not TableHeight with its offset, against the
            // midpoint. With midpoint 93, position 94 counts as standing and 93 does not.
            return _actuatorPosition > this.TableMidPoint();
        }

        /// <summary>
        /// Gets whether a valid position has been received from the table.
        /// </summary>
        /// <returns></returns>
        public bool IsPositionValid()
        {
            // Any reading, including 0, counts as valid; only the initial -1 does not.
            return (_actuatorPosition > -1);
        }

        #endregion
        #region Private

        // --------------- Table events -------------- //
        private void TableHeightChanged()
        {
            if (null != TableHeightChangedDelegate)
            {
                TableHeightChangedDelegate(this);
            }
        }

        private void TableErrorCodeChanged()
        {
            if (null != TableErrorCodeChangedDelegate)
            {
                TableErrorCodeChangedDelegate(this);
            }
        }
        // ------------------------------------------ //

        #endregion
        #region INotifyPropertyChanged impl

        public event PropertyChangedEventHandler PropertyChanged;

        // This method is called by the Set accessor of each property.
        // The CallerMemberName attribute that is applied to the optional propertyName
        // parameter causes the property name of the caller to be substituted as an argument.
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a NullReferenceException.
            var evt = PropertyChanged;
            if (null != evt)
            {
                evt(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
        #region IDispose Impl

        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because the device is already closed; otherwise the
            // finalizer would run Dispose(false) again.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Leaves the settings' change event and closes the device on both explicit disposal and
        /// finalization. A failure is logged as a warning and swallowed, and the object is marked
        /// disposed either way, so later calls throw ObjectDisposedException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                try
                {
                    _settingsManager.SettingsChangedEvent -= settingsUpdated;
                    // _disposed is set only after this call; setting it earlier would make
                    // CloseDevice throw ObjectDisposedException.
                    this.CloseDevice();
                }
                catch (Exception e)
                {
                    try
                    {
                        _logger.Warn(typeof(Table), "Exception while closing connection to Usb2Lin device", e);
                    }
                    catch (Exception)
                    {
                        // If there is exception on destruction, nothing we can do.
                    }
                }

                _disposed = true;
            }
        }

        ~Table()
        {
            // Runs only when Dispose was never called, since Dispose suppresses finalization.
            Dispose(false);
        }

        #endregion

    }
}
