/*
 * Declares device discovery, opening and closing, and byte-buffer feature reads and writes through
 * a SafeHandle.
 */
using System.Runtime.InteropServices;

namespace SitStand
{
    public interface IUsb2Lin
    {
        string[] FindAllCalvoroDevices();
        SafeHandle OpenDevice(string deviceName);
        void CloseDevice(SafeHandle handle);
        byte[] GetFeature(SafeHandle handle);
        void SetFeature(SafeHandle handle, byte[] buffer);
    }
}
