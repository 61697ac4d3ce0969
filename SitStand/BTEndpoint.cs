/*
 * Wraps one GATT characteristic on a Bluetooth LE device, chosen by a service GUID and a 16-bit
 * characteristic id. Open gets a handle for the device and service, then searches that service for
 * the characteristic; a nonzero handle means the endpoint is open. SetValue, GetValue and
 * RegisterCallback pass the handle and characteristic to the wrapper. Every public method that
 * talks to the device logs failures instead of throwing, so callers check IsOpen or a null result.
 * Close unregisters the callback and releases the handle, and Dispose calls Close.
 */
using BluetoothLib;
using System;
using System.Collections.Generic;

namespace SitStand
{
    class BTEndpoint : IDisposable
    {
        private readonly Guid serviceId;
        private readonly ushort characteristicId;
        private BluetoothWrapper wrapper;
        /// <summary>
        /// A nonzero handle is the only thing IsOpen checks, so every failure path resets it to
        /// zero.
        /// </summary>
        private IntPtr hBle;
        private GattCharacteristic characteristic;
        /// <summary>
        /// Registration token returned by the wrapper; null means no callback is registered.
        /// </summary>
        private object hCallback;

        /// <summary>
        /// Must be set before use, since every catch block logs through it.
        /// </summary>
        public ILogger Logger { get; set; }

        public BTEndpoint(Guid serviceId, ushort characteristicId)
        {
            this.serviceId = serviceId;
            this.characteristicId = characteristicId;
        }

        public bool IsOpen()
        {
            return hBle != IntPtr.Zero;
        }

        public GattCharacteristic Characteristic
        {
            get { return characteristic; }
        }

        /// <summary>
        /// Never throws for ordinary exceptions: a failure is logged and Close resets the endpoint,
        /// so callers check IsOpen afterwards.
        /// </summary>
        public void Open(BluetoothWrapper wrapper, string deviceId)
        {
            try
            {
                this.wrapper = wrapper;
                hBle = wrapper.GetBLEHandle(deviceId, serviceId);
                if (hBle == IntPtr.Zero)
                {
                    throw new ConnectionException("Failed to get handle");
                }

                characteristic = GetCharacteristic(wrapper, hBle, serviceId, characteristicId);
                // The handle is closed here before throwing because Close in the catch block does
                // nothing once the handle is zero.
                if (characteristic == null)
                {
                    wrapper.CloseBLEHandle(hBle);
                    hBle = IntPtr.Zero;
                    throw new ConnectionException("Could not find characteristic");
                }
            }
            catch (Exception e)
            {
                Logger.Error(typeof(BTEndpoint), "Failed to Open", e);
                Close();
            }
            catch
            {
                Logger.Error(typeof(BTEndpoint), "Failed to Open non-CLS", null);
            }
        }

        public void Close()
        {
            try
            {
                // Close does nothing when the endpoint is not open, so calling it twice is
                // harmless.
                if (hBle != IntPtr.Zero)
                {
                    wrapper.CloseBLEHandle(hBle);
                    hBle = IntPtr.Zero;
                    characteristic = null;
                    if (hCallback != null)
                    {
                        wrapper.UnregisterGATTCharacteristicValueChangedCallback(hCallback);
                        hCallback = null;
                    }
                    wrapper = null;
                }
            }
            catch (Exception e)
            {
                Logger.Error(typeof(BTEndpoint), "Failed to Close", e);
            }
            catch
            {
                Logger.Error(typeof(BTEndpoint), "Failed to Close non-CLS", null);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Close();
        }

        #endregion

        /// <summary>
        /// Does nothing when the endpoint is closed; failures are logged, never thrown.
        /// </summary>
        public void SetValue(byte[] data)
        {
            try
            {
                if (IsOpen())
                {
                    var val = new GattCharacteristicValue();
                    val.Data = data;
                    wrapper.SetGATTCharacteristicValue(hBle, characteristic, val);
                }
            }
            catch (Exception e)
            {
                Logger.Error(typeof(BTEndpoint), string.Format("Failed to SetValue({0})", data), e);
            }
            catch
            {
                Logger.Error(typeof(BTEndpoint), string.Format("Failed to SetValue({0}) non-CLS", data), null);
            }
        }

        /// <summary>
        /// Returns null when the endpoint is closed, when the wrapper returns no value, or on
        /// failure.
        /// </summary>
        public byte[] GetValue()
        {
            try
            {
                if (IsOpen())
                {
                    var val = wrapper.GetGATTCharacteristicValue(hBle, characteristic);
                    if (val != null)
                    {
                        return val.Data;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(typeof(BTEndpoint), "Failed to GetValue", e);
            }
            catch
            {
                Logger.Error(typeof(BTEndpoint), "Failed to GetValue non-CLS", null);
            }

            return null;
        }

        /// <summary>
        /// Replaces any earlier registration, so an endpoint has at most one callback; it relies on
        /// Open having set the wrapper, handle and characteristic.
        /// </summary>
        public void RegisterCallback(GattCharacteristicValueChanged callback)
        {
            try
            {
                if (hCallback != null)
                {
                    wrapper.UnregisterGATTCharacteristicValueChangedCallback(hCallback);
                }
                hCallback = wrapper.RegisterGATTCharacteristicValueChangedCallback(hBle, characteristic, callback);
            }
            catch (Exception e)
            {
                Logger.Error(typeof(BTEndpoint), "Failed to RegisterCallback", e);
            }
            catch
            {
                Logger.Error(typeof(BTEndpoint), "Failed to GetValue non-CLS", null);
            }
        }


        /// <summary>
        /// Services are matched on their full 128-bit UUID and characteristics on their 16-bit
        /// short UUID; null means no match was found.
        /// </summary>
        private GattCharacteristic GetCharacteristic(BluetoothWrapper wrapper, IntPtr hBle, Guid serviceId, ushort characteristicId)
        {
            short count = 0;
            // Function for getting connectable services
            List<GattService> services = wrapper.GetGATTServices(hBle, out count);

            if (services == null)
            {
                Logger.Error(typeof(BTEndpoint), "services is null!", null);
            } else
            {
                foreach (GattService service in services)
                {
                    if (service.serviceUuid.longUuid.Equals(serviceId))
                    {
                        short count2 = 0;
                        List<GattCharacteristic> characteristics = wrapper.GetGATTCharacteristics(hBle, service, out count2);
                        foreach (GattCharacteristic characteristic in characteristics)
                        {
                            if (characteristic.CharacteristicUuid.shortUuid.Equals(characteristicId))
                            {
                                return characteristic;
                            }
                        }
                        // Stops after the first matching service even when none of its
                        // characteristics matched.
                        break;
                    }
                }
            }
            return null;
        }
    }
}
