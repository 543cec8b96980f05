/*
 * Holds one peak reply, with five-slot raw peak, raw capacity and ton arrays created up front.
 * Their private setters mean callers fill elements in place, and the raw reply bytes are kept
 * alongside.
 */
namespace ForceView.Models
{
    public sealed class Rv2PeakReading
    {
        public Rv2PeakReading()
        {
            this.RawPeaks = new int[5];
            this.RawCapacities = new int[5];
            this.Tons = new float[5];
        }

        public int[] RawPeaks { get; private set; }
        public int[] RawCapacities { get; private set; }
        public float[] Tons { get; private set; }

        public int MaximumChannels { get; set; }
        public int DecimalPoint { get; set; }
        public int RunMode { get; set; }
        public int CalibrationMode { get; set; }
        public byte[] RawReply { get; set; }
    }
}
