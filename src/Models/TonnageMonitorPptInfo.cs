/*
 * Gives five channel values that start as NaN, so an unfilled slot differs from a real zero, next
 * to five raw values that start at 0, stamped with the local creation time.
 */
using System;

namespace ForceView.Models
{
	public sealed class TonnageMonitorPptInfo
	{
        public TonnageMonitorPptInfo()
        {
            this.Channels = new double[5];
            this.RawValues = new ushort[5];

            for (int i = 0; i < this.Channels.Length; i++)
            {
                this.Channels[i] = double.NaN;
            }

            this.Timestamp = DateTime.Now;
        }

        public double[] Channels { get; private set; }
        public ushort[] RawValues { get; private set; }
        public DateTime Timestamp { get; set; }
    }
}
