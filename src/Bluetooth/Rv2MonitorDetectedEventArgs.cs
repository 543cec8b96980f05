/*
 * Event data naming a detected monitor by its one-byte address along with the raw reply bytes; a
 * null reply is stored as an empty array.
 */
using System;

namespace ForceView.Bluetooth
{
    public sealed class Rv2MonitorDetectedEventArgs : EventArgs
    {
        public Rv2MonitorDetectedEventArgs(byte monitorAddress, byte[] reply)
        {
            MonitorAddress = monitorAddress;
            Reply = reply ?? new byte[0];
        }

        public byte MonitorAddress { get; private set; }

        public byte[] Reply { get; private set; }
    }
}
