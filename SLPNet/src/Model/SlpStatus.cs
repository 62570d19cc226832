/*
 * A device's model, serial and IP as text, with its Temp, Hum and TestsSaved figures as integers.
 */
namespace SLP.Net.Model
{
    public class SlpStatus
    {
        public string Model { get; set; }

        public string Serial { get; set; }

        public string IP { get; set; }

        public int Temp { get; set; }

        public int Hum { get; set; }

        public int TestsSaved { get; set; }
    }
}
