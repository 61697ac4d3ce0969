/*
 * Holds one device's display name, id and selection state.
 */
namespace SitStand
{
    public class DeviceDesc
    {
        public string name { get; set; }
        public string deviceId { get; set; }
        public bool isSelected { get; set; }

        public DeviceDesc()
        {
        }
    }
}
