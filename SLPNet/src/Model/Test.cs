namespace SLP.Model
{
    /// <summary>
    /// One ESD test: wrist (W1, W2) and left and right footwear (L, R) readings, each judged
    /// 1 (pass), 6 (low) or 7 (high); Result is 1 (pass) or 4 (fail).
    /// </summary>
    public class Test : DeviceRecord
    {
        public byte Type { get; set; }

        public int Hum { get; set; }

        public int Temp { get; set; }

        public int W1 { get; set; }

        public int W2 { get; set; }

        public int L { get; set; }

        public int R { get; set; }

        public byte W1Result { get; set; }

        public byte W2Result { get; set; }

        public byte LResult { get; set; }

        public byte RResult { get; set; }
    }
}
