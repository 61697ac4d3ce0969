/*
 * Code-behind for the page where the user picks a Bluetooth desk from a list. Choosing a device
 * other than the stored one clears terms acceptance and shows the terms again. The device is saved
 * only if acceptance holds afterwards; otherwise the list selection is undone. Disconnecting
 * clears both the stored device and the selection.
 */
using SitStand.ViewModels;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace SitStand
{
    /// <summary>
    /// Interaction logic for ConnectionPage.xaml
    /// </summary>
    public partial class ConnectionPage
    {
        private readonly SettingsManager _settingsManager;
        private ConnectionPageViewModel _connectionPageViewModel;

        /// <summary>
        /// InitializeComponent runs here, after the chained constructor has set the DataContext;
        /// the three-argument constructor does not call it itself.
        /// </summary>
        public ConnectionPage() : this(ApplicationManager.Instance.SettingsManager, ApplicationManager.Instance.ScheduleManager, ApplicationManager.Instance.TableManager)
        {
            InitializeComponent();
        }

		public ConnectionPage(SettingsManager settingsManager, IScheduleManager scheduleManager, ITableManager tableManager)
        {
            if (settingsManager == null)
            {
                throw new ArgumentNullException(nameof(settingsManager));
            }
            _settingsManager = settingsManager;
			_connectionPageViewModel = new ConnectionPageViewModel(tableManager, settingsManager);

			DataContext = _connectionPageViewModel;
        }

        private void OKButton_OnClick(object sender, RoutedEventArgs e)
        {
            ApplicationManager.Instance.HideConnection();
        }

        private void BLEList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A deselection raises this event with no added item, and there is nothing to store.
            if (e.AddedItems.Count == 0)
            {
                return;
            }
            var desc = e.AddedItems[0] as DeviceDesc;
            // Picking a different device, or any device when none is stored, revokes acceptance so
            // the terms must be confirmed for the new choice.
            if (_settingsManager.BluetoothDevice == null || _settingsManager.BluetoothDevice.deviceId != desc.deviceId)
            {
                _settingsManager.HasAcceptedTerms = false;
            }
            if (!_settingsManager.HasAcceptedTerms)
            {
                // The flag is read again right after this call, so acceptance counts only if it is
                // set by the time the call returns.
                ApplicationManager.Instance.ShowTermsAndCondition();
            }

            // If acceptance is still missing, the else branch detaches this handler while it
            // clears the selection, so clearing does not re-enter this method and show the terms
            // again.
            if (_settingsManager.HasAcceptedTerms)
            {
                _settingsManager.BluetoothDevice = desc;
                _settingsManager.Save();
            }
            else
            {
                ((ListView)sender).SelectionChanged -= BLEList_OnSelectionChanged;
                ((ListView)sender).SelectedItem = null;
                ((ListView)sender).SelectionChanged += BLEList_OnSelectionChanged;
            }
        }

        private void HelpLink_OnClick(object sender, RoutedEventArgs e)
        {
            // Opens the InfoUrl application resource through the shell.
            Process.Start(new ProcessStartInfo((string)Application.Current.Resources["InfoUrl"]));
        }

        private void DisconnectButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Unhooking first keeps the cleared selection from reaching the terms logic; the
            // handler is reattached after the cleared device is saved.
            BLEList.SelectionChanged -= BLEList_OnSelectionChanged;
            BLEList.SelectedItem = null;
            _settingsManager.BluetoothDevice = null;
            _settingsManager.Save();
            BLEList.SelectionChanged += BLEList_OnSelectionChanged;
        }
    }
}
