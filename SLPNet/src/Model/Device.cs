namespace SLP.Model
{
    public class Device
    {
        public int Id { get; set; }

        public string Serial { get; set; }

        public DeviceData Data { get; set; }
    }

    public class DeviceData
    {
        public EsdLimits ESD { get; set; }
    }

    /// <summary>
    /// Low and high limits of the wrist (W) and footwear (F) measurements.
    /// </summary>
    public class EsdLimits
    {
        public int Wlo { get; set; }

        public int Whi { get; set; }

        public int Flo { get; set; }

        public int Fhi { get; set; }
    }
}
