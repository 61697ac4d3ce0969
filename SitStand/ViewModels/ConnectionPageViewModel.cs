/*
 * Tracks whether a desk is connected over USB, over Bluetooth or not at all, and turns that into
 * booleans that pick which connect, disabled and connected panels and messages the connection page
 * shows. The constructor subscribes to the table manager's connected and removed events, then
 * calls Init, which lists discovered Bluetooth devices in BLEList and takes the connection of the
 * first known table. Both event handlers replace or clear the current connection, recompute the
 * two transport flags through SetConnetionType, and raise change notifications for every Show
 * property through UpdateUI. A static field holds the most recently constructed or set instance
 * for getInstance.
 */
using SitStand.Annotations;
using SitStand.Utils;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SitStand.ViewModels
{
    public class ConnectionPageViewModel : INotifyPropertyChanged
    {
        private readonly ITableManager _tableManager;
        private readonly ISettingsManager _settingsManager;
        /// <summary>
        /// These delegate instances are the ones attached to the table manager's events in the
        /// constructor.
        /// </summary>
        private TableConnectedDelegate _connectedDel;
        private TableRemovedDelegate _removedDel;
        private DeviceDesc _selectedDevice;
        /// <summary>
        /// Overwritten by every constructor call and by setInstance, so getInstance returns
        /// whichever ran last.
        /// </summary>
        private static ConnectionPageViewModel _instance;
        private IConnection2Lin _currentConnection2Lin;
        private bool _connectedUSB;
        private bool _connectedBluetooth;
        /// <summary>
        /// Both flags are recomputed only in Init, so table connect and remove events leave them
        /// unchanged.
        /// </summary>
        public bool _noBluetoothOnPc;
        public bool _noDeskfounded;

        public ConnectionPageViewModel(ITableManager tableManager, ISettingsManager settingsManager)
        {
            _tableManager = tableManager;
            _settingsManager = settingsManager;
            _connectedDel = TableConnectedHandler;
            _removedDel = TableRemovedHandler;
            _tableManager.TableConnected += _connectedDel;
            _tableManager.TableRemoved += _removedDel;
            BLEList = new ObservableCollection<DeviceDesc>();
            // Registered before Init runs, so getInstance already returns this object while Init
            // is working.
            _instance = this;

            Init();
        }

        public static void setInstance(ConnectionPageViewModel instance)
        {
            _instance = instance;
        }

        public static ConnectionPageViewModel getInstance()
        {
            return _instance;
        }

        public void Init()
        {
            // Cleared first so that calling Init again does not list the same devices twice.
            BLEList.Clear();
            _noBluetoothOnPc = !_tableManager.Ble2Lin.IsConnectionSupported;

            // Only the first table is considered; when there are no tables, the current connection
            // keeps whatever value it had before this call.
            if (_tableManager.GetTables() != null && _tableManager.GetTables().Any())
            {
                _currentConnection2Lin = _tableManager.GetTables()[0].Connection2Lin;
            }

            var selectedDevice = _settingsManager.BluetoothDevice;

            foreach (DeviceDesc device in _tableManager.Ble2Lin.FindAllCalvoroDevices())
            {
                BLEList.Add(device);
                // A device is marked selected only when a saved device exists and a connection is
                // active; otherwise isSelected keeps the value it came with from
                // FindAllCalvoroDevices.
                if (selectedDevice != null && _currentConnection2Lin != null)
                {
                    device.isSelected = device.deviceId == selectedDevice.deviceId;
                }
            }

            _noDeskfounded = BLEList.Count == 0;

            SetConnetionType();
        }

        private void SetConnetionType()
        {
            // The as casts give null for a null connection or for another connection type, so with
            // no connection both flags are false.
            _connectedBluetooth = _currentConnection2Lin as Bluetooth2Lin != null;
            _connectedUSB = _currentConnection2Lin as Usb2Lin != null;
        }

        private void TableConnectedHandler(ITable t)
        {
            _currentConnection2Lin = t.Connection2Lin;
            SetConnetionType();
            UpdateUI();
        }

        private void TableRemovedHandler(ITable t)
        {
            // The connection is cleared only if the removed table owns the exact connection object
            // being tracked; removing some other table leaves it in place.
            if (ReferenceEquals(_currentConnection2Lin, t.Connection2Lin))
            {
                _currentConnection2Lin = null;
            }

            SetConnetionType();
            UpdateUI();
        }

        /// <summary>
        /// The names are plain strings and must match the property names exactly, or bound controls
        /// will not refresh.
        /// </summary>
        public void UpdateUI()
        {
            OnPropertyChanged("ShowConnectUSB");
            OnPropertyChanged("ShowDisabledUSB");
            OnPropertyChanged("ShowConnectedUSB");
            OnPropertyChanged("ShowConnectBluetooth");
            OnPropertyChanged("ShowDisabledBluetooth");
            OnPropertyChanged("ShowConnectedBluetooth");
            OnPropertyChanged("ShowChooseDesk");
            OnPropertyChanged("ShowBluetoothNotAvailableWhileUSB");
            OnPropertyChanged("ShowBluetoothNotAvailableOnPC");
            OnPropertyChanged("ShowNoDeskFound");
        }


        public bool ShowConnectUSB
        {
            get { return !_connectedUSB && !ShowConnectedBluetooth; }
        }

        public bool ShowDisabledUSB
        {
            // True only while Bluetooth is connected, so USB is shown as unavailable in that
            // state.
            get { return !_connectedUSB && ShowConnectedBluetooth; }
        }

        public bool ShowConnectedUSB
        {
            get { return _connectedUSB; }
        }

        public bool ShowConnectBluetooth
        {
            // Hidden as soon as either transport is connected or the computer has no Bluetooth
            // support.
            get { return !_connectedUSB && !ShowConnectedBluetooth && !_noBluetoothOnPc; }
        }

        public bool ShowDisabledBluetooth
        {
            // Because && binds tighter than ||, this reads (USB connected and Bluetooth not
            // connected) or no Bluetooth on the computer; with no Bluetooth support it is true
            // whatever the USB state.
            get { return _connectedUSB && !_connectedBluetooth || _noBluetoothOnPc; }
        }

        public bool ShowConnectedBluetooth
        {
            get { return _connectedBluetooth; }
        }

        public bool ShowChooseDesk
        {
            // The desk chooser appears only when Bluetooth is offered or in use and Init found at
            // least one device.
            get { return (ShowConnectBluetooth || ShowConnectedBluetooth) && !_noDeskfounded; }
        }

        public bool ShowBluetoothNotAvailableWhileUSB
        {
            get { return _connectedUSB; }
        }

        public bool ShowBluetoothNotAvailableOnPC
        {
            get { return _noBluetoothOnPc; }
        }

        public bool ShowNoDeskFound
        {
            // The no-desk message is suppressed while USB is connected, even if the Bluetooth scan
            // found nothing.
            get { return _noDeskfounded && !_connectedUSB; }
        }

        public ObservableCollection<DeviceDesc> BLEList { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// When called with no argument from a property, CallerMemberName supplies that property's
        /// name.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
