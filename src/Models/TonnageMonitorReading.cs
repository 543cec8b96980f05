/*
 * Holds one monitor reading as fixed five-slot channel and capacity arrays with private setters.
 * ChannelCount is stored separately, so some slots may go unused. The timestamp is taken when the
 * object is built.
 */
using System;

using ForceView.Bluetooth;

namespace ForceView.Models
{
	public sealed class TonnageMonitorReading
	{
		public TonnageMonitorReading()
		{
			this.Channels = new float[5];
			this.Timestamp = DateTime.Now;
            this.Capacities = new double[5];
        }

        public float[] Channels { get; private set; }
        public int ChannelCount { get; set; }
        public int DecimalPoint { get; set; }
        public int RunMode { get; set; }
        public int CalibrationMode { get; set; }
        public DateTime Timestamp { get; set; }
        public double[] Capacities { get; private set; }

        public TonnageMonitorProtocolType Protocol { get; set; }
    }
}
