/*
 * Event data that passes a single Rv2PeakReading from the sender to its handlers unchanged.
 */
using System;
using ForceView.Models;

namespace ForceView.Bluetooth
{
    public sealed class Rv2PeakReadingEventArgs : EventArgs
    {
        public Rv2PeakReadingEventArgs(Rv2PeakReading reading)
        {
            Reading = reading;
        }

        public Rv2PeakReading Reading { get; private set; }
    }
}
