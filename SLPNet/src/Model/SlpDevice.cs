using SLP.Model;

namespace SLP.Net.Model
{
    /// <summary>
    /// The simulator's copy of its device, with working ESD limits until a sync brings its own.
    /// </summary>
    public class SlpDevice
    {
        public int Id { get; set; }

        public DeviceData Data { get; set; } = new DeviceData
        {
            ESD = new EsdLimits { Wlo = 750, Whi = 35000, Flo = 750, Fhi = 35000 }
        };
    }
}
