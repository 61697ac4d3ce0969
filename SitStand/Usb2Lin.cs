/*
 * Talks to the desk controller as a USB HID device through 64-byte feature reports.
 * FindAllCalvoroDevices walks the present HID interfaces and returns the path of the first one whose
 * vendor and product IDs match the two ID fields. OpenDevice turns that path into currentDevice,
 * and every later command goes through SetFeature or GetFeature on that handle. Moves and stops
 * are written as report 0x05. ReadStatus reads report 0x04, packs it into a number and caches the
 * raw bytes, which PollError hands to the error handler. OpenDevice must come before Initialize
 * and before the move and status calls, because they all use the handle it stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using SitStand.Utils;

namespace SitStand
{
    public class Usb2Lin : IConnection2Lin
    {
        /// <summary>
        /// These SetupDiGetClassDevs flags are combined in FindAllCalvoroDevices, so only devices
        /// present now are listed, and they are listed by device interface.
        /// </summary>
        private const int DIGCF_PRESENT = 0x2;
        /// <summary>
        /// Its value, 16, is also used as the shift count in ReadStatus.
        /// </summary>
        private const int DIGCF_DEVICEINTERFACE = 0x00000010;
        private const long ERROR_NO_MORE_ITEMS = 259; //No more files found
        private const long ERROR_INSUFFICIENT_BUFFER = 122;  //Data area passed to a system call is too small.
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint OPEN_EXISTING = 3;

        /// <summary>
        /// These IDs are compared with the HID attributes of each enumerated device, and only an
        /// interface matching both is returned by FindAllCalvoroDevices.
        /// </summary>
        private ushort CalvoroVendorID = 0x12D3;
        private ushort CalvoroProductID = 0x0002;

        /// <summary>
        /// It is static so the static GetFeature and SetFeature can log. Each constructor call
        /// replaces it, so all instances log through the logger given last.
        /// </summary>
        private static ILogger _logger;
        /// <summary>
        /// Handle of the open device, or null when none is open. OpenDevice sets it, and
        /// CloseDevice closes and clears it.
        /// </summary>
        private SafeHandle currentDevice;
        private DeviceErrorHandlerDelegate errorHandler;
        /// <summary>
        /// Raw 64-byte feature report from the latest ReadStatus, kept so PollError can pass the
        /// undecoded bytes to the error handler.
        /// </summary>
        private byte[] lastStatus;

        public Usb2Lin(ILogger logger)
        {
            _logger = logger;
        }

        public bool IsConnectionSupported => true;

        public bool OpenDevice(string deviceId)
        {
            // Opening another device first releases the current handle, so at most one handle is
            // held at a time.
            if (currentDevice != null) CloseDevice();

            // Both read and write access are needed because feature reads and writes share this
            // handle, and sharing both lets other openers reach the device too.
            SafeHandle handle = HIDImports.CreateFile(deviceId , FileAccess.ReadWrite , FileShare.ReadWrite, IntPtr.Zero,
												FileMode.Open,
												HIDImports.EFileAttributes.Overlapped,
												IntPtr.Zero);

            // A failed open throws rather than returning false, so a true return always means
            // currentDevice holds a valid handle.
            if (handle.IsInvalid) throw new ConnectionException("CreateFile returned invalid handle");
            currentDevice = handle;
            return true;
        }

        public bool IsDeviceOpen()
        {
            return currentDevice != null && !currentDevice.IsInvalid;
        }

        public void CloseDevice()
        {
            // Does nothing when no device is open. Clearing the field makes IsDeviceOpen return
            // false afterwards.
            if (currentDevice != null)
            {
                currentDevice.Close();
                currentDevice = null;
            }
        }

        public void Initialize()
        {
            // Sends one fixed 64-byte report with ID 0x03 in byte 0, then a stop command. A failed
            // write is only logged inside SetFeature, so the stop is still sent.
            var buffer = new byte[64];
            buffer[0] = 0x03;
            buffer[1] = 0x04;
            buffer[2] = 0x00;
            buffer[3] = 0xFB;
            SetFeature(currentDevice, buffer);

            StopMovement();
        }

        public void MoveToPosition(ushort position)
        {
            // Splits the target into little-endian bytes: for position 0x1234, lowByte is 0x34 and
            // highByte is 0x12.
            byte lowByte = (byte) (position & 0xFF);
            byte highByte = (byte) ((position >> 8) & 0xFF);
            var buffer = new byte[64];
            buffer[0] = 0x05;
            // The same 16-bit value fills four consecutive slots after the report ID, so 0x1234
            // gives 05 34 12 34 12 34 12 34 12, and the other 55 bytes stay zero.
            buffer[1] = buffer[3] = buffer[5] = buffer[7] = lowByte;
            buffer[2] = buffer[4] = buffer[6] = buffer[8] = highByte;
            SetFeature(currentDevice, buffer);
        }

        public void StopMovement()
        {
            // A stop is an ordinary move report carrying 0x8001, so every slot holds low byte 0x01
            // and high byte 0x80.
            MoveToPosition(0x8001);
        }

        /// <summary>
        /// Read the status from the feature report
        /// </summary>
        public uint ReadStatus(bool useDelay = false)
        {
            // GetFeature returns null after a failed read, which gives 0 and leaves the cached
            // report as it was.
            var status = GetFeature(currentDevice);
            if (status == null) return 0;
            lastStatus = status;

            // Packs two little-endian 16-bit words into one value, with bytes 2-3 in the upper
            // half and bytes 4-5 in the lower half. If bytes 2 to 5 are 0x34, 0x12, 0x78 and 0x56,
            // the result is 0x12345678.
            var highWord = (status[3] << 8) + status[2];
            var lowWord = (status[5] << 8) | status[4];
            // The shift binds tighter than the OR.
            var result = highWord << 16 | lowWord;

            return (uint) result;
        }

        public void PollError()
        {
            // A read happens only when nothing is cached yet; otherwise the handler gets the bytes
            // from the most recent ReadStatus, not a fresh report.
            if (lastStatus == null) ReadStatus();

            if (errorHandler != null && lastStatus != null)
            {
                errorHandler(lastStatus);
            }
        }

        public DeviceErrorHandlerDelegate ErrorHandler
        {
            set => errorHandler = value;
        }

        /// <summary>
        /// Reads the feature report with ID 0x04, which must sit in byte 0 before the call. Every
        /// failure, including a false return, is logged and null is returned.
        /// </summary>
        private static byte[] GetFeature(SafeHandle handle)
        {
            var buffer = new byte[64];
            buffer[0] = 0x04;

            try
            {
                if (!HidD_GetFeature(handle, buffer, 64))
                {
                    throw new ConnectionException("HidD_GetFeature returned false");
                }

                return buffer;
            }
            catch (Exception e)
            {
                _logger.Error(typeof(Usb2Lin), "GetFeature error", e);
                return null;
            }
        }

        /// <summary>
        /// Writes a full 64-byte report whose byte 0 is the report ID. A wrong length or a false
        /// return becomes an exception that is logged here, so callers never see the failure.
        /// </summary>
        private static void SetFeature(SafeHandle handle, byte[] buffer)
        {
            try
            {
                if (buffer.Length != 64) throw new ArgumentException("Buffer not 64 bytes");

                if (!HidD_SetFeature(handle, buffer, 64))
                {
                    throw new ConnectionException("HidD_SetFeature returned false");
                }
            }
            catch (Exception e)
            {
                _logger.Error(typeof(Usb2Lin), "SetFeature error", e);
            }
        }

        public DeviceStatusUpdateHandlerDelegate StatusHandler
        {
            set {}
        }

        #region Native USB definitions

        private struct _SP_DEVICE_INTERFACE_DATA
        {
            public uint cbSize;
            public Guid InterfaceClassGuid;
            public uint Flags;
            public UIntPtr Reserved;
        }

        private struct _HIDD_ATTRIBUTES
        {
            public uint Size;
            public ushort VendorID;
            public ushort ProductID;
            public ushort VersionNumber;
        }
        
        [StructLayout(LayoutKind.Sequential)]
        private struct _SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            public uint cbSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2000)]
            public byte[] DevicePath;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct _SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public UIntPtr Reserved;
        }

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", SetLastError = true)]
        private static extern SetupDiGetClassDevsHandle SetupDiGetClassDevs(
            ref Guid guid,
            [MarshalAs(UnmanagedType.LPWStr)] string enumerator,
            IntPtr hwnd,
            UInt32 flags);

        private class SetupDiGetClassDevsHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public SetupDiGetClassDevsHandle()
                : base(true)
            {
            }

            protected override bool ReleaseHandle()
            {
                SetupDiDestroyDeviceInfoList(this.handle);
                return true;
            }
        }

        [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList", SetLastError = true)]
        private static extern void SetupDiDestroyDeviceInfoList(
            IntPtr deviceInfo
        );

        [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInterfaces", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInterfaces(
            SetupDiGetClassDevsHandle devInfo,
            IntPtr deviceInfoData,
            ref Guid interfaceClassGuid,
            UInt32 memberIndexPtr,
            ref _SP_DEVICE_INTERFACE_DATA interfaceData
            );

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", SetLastError = true)]
        private static extern bool SetupDiGetDeviceInterfaceDetail(
            SetupDiGetClassDevsHandle deviceInfoSet,
            ref _SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
            IntPtr deviceInterfaceDetailData,
            UInt32 deviceInterfaceDetailDataSize,
            ref UInt32 RequiredSize,
            IntPtr deviceInfoData
            );

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", SetLastError = true)]
        private static extern bool SetupDiGetDeviceInterfaceDetail(
            SetupDiGetClassDevsHandle deviceInfoSet,
            ref _SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
            ref _SP_DEVICE_INTERFACE_DETAIL_DATA deviceInterfaceDetailData,
            UInt32 deviceInterfaceDetailDataSize,
            ref UInt32 RequiredSize,
            IntPtr deviceInfoData
            );

        [DllImport("HID.dll", EntryPoint = "HidD_GetHidGuid", SetLastError = true)]
        private static extern void HidD_GetHidGuid(
                out Guid guid
            );

        [DllImport("HID.dll", EntryPoint = "HidD_GetAttributes", SetLastError = true)]
        private static extern bool HidD_GetAttributes(
            SafeHandle handle,
            ref _HIDD_ATTRIBUTES attributes
            );

        [DllImport("Kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            [MarshalAs(UnmanagedType.LPWStr)] string filename,
            uint desiredAccess,
            uint shareMode,
            IntPtr securityAttribute,
            uint creationDisposition,
            uint flagsAndAttrubute,
            IntPtr templateFile
            );

        [DllImport("HID.dll", EntryPoint = "HidD_GetFeature", SetLastError = true)]
        private static extern bool HidD_GetFeature(
            SafeHandle HIDHandle,
            byte[] buffer,
            uint length
        );

        [DllImport("HID.dll", EntryPoint = "HidD_SetFeature", SetLastError = true)]
        private static extern bool HidD_SetFeature(
            SafeHandle HIDHandle,
            byte[] buffer,
            uint length
        );

        #endregion

        public DeviceDesc[] FindAllCalvoroDevices()
        {
            var devices = new List<DeviceDesc>();

            var index = 0;
            HIDImports.HidD_GetHidGuid(out var guid);
            var deviceInfoSet = HIDImports.SetupDiGetClassDevs( ref guid, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);

            var deviceInterface = new HIDImports.SP_DEVICE_INTERFACE_DATA();
            // cbSize must be set before enumeration, because the native calls check it against
            // their structure size.
            deviceInterface.cbSize = Marshal.SizeOf(deviceInterface);

            // The loop ends when SetupDiEnumDeviceInterfaces returns false, which happens once
            // index passes the last interface.
            while (HIDImports.SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref guid, index, ref deviceInterface))
            {
                // This first call passes no buffer and only fills requiredSize. Its return value
                // is ignored because it reports an insufficient buffer by design.
                HIDImports.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref deviceInterface, IntPtr.Zero, 0, out var requiredSize, IntPtr.Zero);

                var detailData = new HIDImports.SP_DEVICE_INTERFACE_DETAIL_DATA();
                // cbSize depends on process bitness: 8 when IntPtr.Size is 8, otherwise 5.
                detailData.cbSize = (uint)((IntPtr.Size == 8) ? 8 : 5);

                if (HIDImports.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref deviceInterface, ref detailData, requiredSize, out requiredSize, IntPtr.Zero))
                {
                    // Each candidate is opened only long enough to read its attributes, and the
                    // using block closes the handle before the next interface.
                    using (SafeHandle deviceHandle = HIDImports.CreateFile(detailData.DevicePath, FileAccess.ReadWrite, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, HIDImports.EFileAttributes.Overlapped, IntPtr.Zero))
                    {
                        var attributes = new HIDImports.HIDD_ATTRIBUTES();
                        attributes.Size = Marshal.SizeOf(attributes);
                        // Both IDs must match, and the short-circuit skips the ID comparison when
                        // the attribute read fails.
                        if (HIDImports.HidD_GetAttributes(deviceHandle, ref attributes) && attributes.VendorID == CalvoroVendorID && attributes.ProductID == CalvoroProductID)
                        {
                            //Is a valid device
                            devices.Add(new DeviceDesc
                            {
                                name = detailData.DevicePath,
                                deviceId = detailData.DevicePath,
                                isSelected = false
                            });
                            // Stops at the first match, so the returned array has at most one
                            // entry.
                            break;
                        }
                    }
                }
                else
                {
                    // A failed detail read on any interface aborts the whole search with an
                    // exception that names the interface index.
                    throw new Exception("SetupDiGetDeviceInterfaceDetail failed on index " + index);
                }
                index++;
            }

            // Releases the device info set from SetupDiGetClassDevs once enumeration finishes
            // normally.
            HIDImports.SetupDiDestroyDeviceInfoList(deviceInfoSet);

            return devices.ToArray();
        }
    }
}
