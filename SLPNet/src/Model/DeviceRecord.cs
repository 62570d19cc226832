namespace SLP.Model
{
    /// <summary>
    /// What every record a device makes holds: when, who, where and its result.
    /// </summary>
    public abstract class DeviceRecord
    {
        public int Utc { get; set; }

        public string OperatorKey { get; set; }

        public string Serial { get; set; }

        public string DeviceIP { get; set; }

        public byte Result { get; set; }
    }
}
