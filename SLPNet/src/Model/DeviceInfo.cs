/*
 * A device's IP address, serial and model, all held as text.
 */
namespace SLP.Model
{
    public class DeviceInfo
    {
        public string IP { get; set; }

        public string Serial { get; set; }

        public string Model { get; set; }
    }
}
