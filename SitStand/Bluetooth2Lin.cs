/*
 * Provides the desk connection over Bluetooth LE through three endpoints on the same device:
 * control notifications feed the error buffer, the output endpoint supplies status by read and by
 * notification, and the input endpoint receives position writes. MoveToPosition writes the target,
 * then a 400 ms DispatcherTimer writes it again on every tick until it is stopped. While the timer
 * runs, ReadStatus returns the cached status instead of reading the device. Wrapper callbacks are
 * posted to the WPF dispatcher before the handlers run. The shared 64-byte error buffer is filled
 * by control notifications and by PollError and handed to ErrorHandler. A system suspend closes
 * the device.
 */
using BluetoothLib;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace SitStand
{
    public class Bluetooth2Lin : IConnection2Lin
    {
        private const string DEVICENAME_PREFIX = "CALVORO";
        /// <summary>
        /// Created on the constructing thread, so its ticks run on that thread's dispatcher.
        /// </summary>
        private readonly DispatcherTimer dispatcherTimer;

        private ILogger _logger;

        private DeviceErrorHandlerDelegate errorHandler;
        private DeviceStatusUpdateHandlerDelegate statusHandler;

        /// <summary>
        /// One wrapper is shared by the three endpoints and by device scans.
        /// </summary>
        private readonly BluetoothWrapper wrapper = new BluetoothWrapper();

        /// <summary>
        /// Static so that it can be used both in the field initializer below and by the probe
        /// endpoints in the device scan.
        /// </summary>
        private static readonly Guid ControlServiceId = new Guid("{99fa0001-338a-1024-8a49-009c0215f78a}");
        private readonly BTEndpoint controlEndpoint = new BTEndpoint(ControlServiceId, 0x03);
        private readonly BTEndpoint outputEndpoint = new BTEndpoint(new Guid("{99fa0020-338a-1024-8a49-009c0215f78a}"), 0x21);
        private readonly BTEndpoint inputEndpoint = new BTEndpoint(new Guid("{99fa0030-338a-1024-8a49-009c0215f78a}"), 0x31);

        private bool isOpen = false;
        /// <summary>
        /// The latest target; the timer sends whatever value is stored here on each tick.
        /// </summary>
        private ushort currentPosition;
        /// <summary>
        /// Cached status with 0x20000 ORed in on every update; it stays 0 until the first status
        /// arrives.
        /// </summary>
        private uint lastStatus = 0;
        /// <summary>
        /// The same array is passed to the error handler on every call, not a copy.
        /// </summary>
        private readonly byte[] errorBuffer = new byte[64];
        /// <summary>
        /// Time of the last nonzero error, which PollError uses to hold the buffer for 5 seconds.
        /// </summary>
        private DateTime lastErrorTime;

        public Bluetooth2Lin(ILogger logger)
        {
            _logger = logger;

            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 400);

            controlEndpoint.Logger = logger;
            outputEndpoint.Logger = logger;
            inputEndpoint.Logger = logger;

            SystemEvents.PowerModeChanged += OnPowerChange;
        }

        /// <summary>
        /// Suspend closes the device; resume is only logged, so nothing here reopens it.
        /// </summary>
        private void OnPowerChange(object s, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    _logger.Error(typeof(Bluetooth2Lin), "RESUME", null);
                    break;
                case PowerModes.Suspend:
                    _logger.Error(typeof(Bluetooth2Lin), "SUSPEND", null);
                    CloseDevice();
                    break;
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // BitConverter writes the two bytes in machine order; on a little-endian machine,
            // position 1000 becomes 0xE8, 0x03.
            var val = BitConverter.GetBytes(currentPosition);
            inputEndpoint.SetValue(val);
        }

        /// <summary>
        /// Each scanned device is probed by opening the control service. Only devices where that
        /// works are returned, and exceptions from one device are swallowed so the scan goes on.
        /// </summary>
        public DeviceDesc[] FindAllCalvoroDevices()
        {
            var devices = wrapper.ScanBLEDevices();
            var list = new List<DeviceDesc>();
            foreach (var device in devices)
            {
                try
                {
                    // Try to open the control service on an endpoint of its own, so the connected
                    // desk's endpoint stays as it is
                    using (var endpoint = new BTEndpoint(ControlServiceId, 0x03) { Logger = _logger })
                    {
                        endpoint.Open(wrapper, device.adress);

                        // Open logs a failure instead of throwing; add the device only if it opened
                        if (!endpoint.IsOpen())
                        {
                            continue;
                        }
                    }

                    list.Add(new DeviceDesc
                    {
                        name = device.name,
                        deviceId = device.adress,
                        isSelected = false
                    });
                }
                catch (Exception)
                {
                }
            }

            return list.ToArray();
        }

        public bool IsConnectionSupported
        {
            get { return wrapper.IsBluetoothAvailable(); }
        }

        /// <summary>
        /// Stops any running resend timer and closes a previous connection before opening the three
        /// endpoints on the new device.
        /// </summary>
        public bool OpenDevice(string deviceId)
        {
            dispatcherTimer.Stop();

            if (isOpen)
            {
                CloseDevice();
            }

            try
            {
                controlEndpoint.Open(wrapper, deviceId);
                outputEndpoint.Open(wrapper, deviceId);
                inputEndpoint.Open(wrapper, deviceId);
            }
            catch (ConnectionException ex)
            {
                CloseDevice();
                throw ex;
            }


            // Captured here so the callbacks, whatever thread the wrapper calls them on, post
            // their work to the application's dispatcher with BeginInvoke.
            var dispatcher = Application.Current.Dispatcher;
            GattCharacteristicValueChanged controlCallback = (UInt16 handle, GattCharacteristicValue val) =>
            {
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
                {
                    // Handle error and call callback
                    if (errorHandler != null && val != null && val.Data != null)
                    {
                        errorBuffer[3] = 0x02;
                        // Bits 16 to 19 of the cached status; for example, lastStatus 0x00030005
                        // gives 3.
                        var subState = (lastStatus >> 16) & 0xF; // Sub state

                        errorBuffer[6] = (byte)subState;
                        errorBuffer[32] = 0x01;
                        // Takes the last byte of the notification; the other bytes of the buffer
                        // keep whatever earlier calls left there.
                        errorBuffer[34] = val.Data[val.Data.Length - 1];
                        // Holds this error in the buffer for at least 5 seconds of PollError
                        // calls.
                        lastErrorTime = DateTime.Now;
                        errorHandler(errorBuffer);
                    }
                }));
            };
            controlEndpoint.RegisterCallback(controlCallback);

            GattCharacteristicValueChanged outputCallback = (UInt16 handle, GattCharacteristicValue val) =>
            {
                if (val != null && val.Data != null)
                {
                    // Reads the first four bytes; a notification shorter than four bytes throws
                    // inside the callback.
                    var status = BitConverter.ToUInt32(val.Data, 0);
                    // Updated before dispatching, and the dispatched handler reads the field when
                    // it runs, so it may pass a newer status.
                    lastStatus = status | 0x20000;

                    dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
                    {
                        // Call callback
                        if (statusHandler != null)
                        {
                            statusHandler(lastStatus);
                        }
                    }));
                    
                }
            };
            outputEndpoint.RegisterCallback(outputCallback);

            isOpen = true;

            return true;
        }

        public bool IsDeviceOpen()
        {
            return isOpen;
        }

        /// <summary>
        /// Does nothing when the device is not open; otherwise it closes all three endpoints and
        /// stops the resend timer.
        /// </summary>
        public void CloseDevice()
        {
            if (isOpen)
            {
                controlEndpoint.Close();
                outputEndpoint.Close();
                inputEndpoint.Close();

                isOpen = false;
                dispatcherTimer.Stop();
            }
        }

        /// <summary>
        /// No setup is done here; the endpoints are opened in OpenDevice.
        /// </summary>
        public void Initialize()
        {
        }

        /// <summary>
        /// Only the first call sends at once and starts the 400 ms timer. While the timer runs, a
        /// new target only replaces currentPosition and goes out on the next tick, so a call with
        /// 500 during a move to 700 is sent within 400 ms.
        /// </summary>
        public void MoveToPosition(UInt16 position)
        {
            if (IsDeviceOpen())
            {
                currentPosition = position;

                if (!dispatcherTimer.IsEnabled)
                {
                    var val = BitConverter.GetBytes(currentPosition);
                    inputEndpoint.SetValue(val);
                    dispatcherTimer.Start();
                }
            }
        }

        public void StopMovement()
        {
            dispatcherTimer.Stop();
            // Stopping sends this fixed value once instead of a target; SetValue ignores it if the
            // endpoint is closed.
            currentPosition = 32769;

            var val = BitConverter.GetBytes(currentPosition);
            inputEndpoint.SetValue(val);
        }

        public UInt32 ReadStatus(bool useDelay = false)
        {
            try
            {
                if (IsDeviceOpen())
                {
                    if (dispatcherTimer.IsEnabled)
                    {
                        // Do not attempt to read status if the desk is moving
                        return lastStatus;
                    }
                    else
                    {
                        var data = outputEndpoint.GetValue();
                        if (data != null)
                        {
                            var status = BitConverter.ToUInt32(data, 0);
                            // The cache keeps all 32 bits, but the caller gets only the low 16
                            // with 0x20000 set; a raw 0x00030005 is cached as 0x00030005 and
                            // returned as 0x00020005.
                            lastStatus = status | 0x20000;

                            return (status & 0xFFFF) | 0x20000;
                        }
                        else
                        {
                            // Caught below, logged, and turned into a 0 return, the same value as
                            // for a closed device.
                            throw new ConnectionException("Failed to read status");
                        }
                    }
                }
                else
                {
                    return 0;
                }
            } catch (Exception e) {
                _logger.Error(typeof(Bluetooth2Lin), "ReadStatus error", e);
                return 0;
            }

        }

        public void PollError()
        {
            // The 0xD mask drops bit 17, which every status update sets; for example, 0x00020005
            // gives 0 while 0x00070000 gives 5.
            var currentError = (byte)((lastStatus >> 16) & 0xD); // Mask = ON, INVALID, Sub state
            if (currentError != 0)
            {
                errorBuffer[6] = currentError;
                lastErrorTime = DateTime.Now;
            }
            else if ((DateTime.Now - lastErrorTime).TotalMilliseconds > 5000)
            {
                for (int i = 0; i < errorBuffer.Length; ++i)
                {
                    errorBuffer[i] = 0;
                }
            }

            // The handler is called on every poll, including when the buffer has been cleared.
            if (errorHandler != null)
            {
                errorHandler(errorBuffer);
            }
        }

        /// <summary>
        /// Write-only; null is allowed, since each use checks for it.
        /// </summary>
        public DeviceErrorHandlerDelegate ErrorHandler
        {
            set { this.errorHandler = value; }
        }

        public DeviceStatusUpdateHandlerDelegate StatusHandler
        {
            set { this.statusHandler = value; }
        }
    }
}
