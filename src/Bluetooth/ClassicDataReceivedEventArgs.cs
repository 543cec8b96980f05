/*
 * Event data holding received bytes; a null array is replaced by an empty one.
 */
using System;

namespace ForceView.Bluetooth
{
    public sealed class ClassicDataReceivedEventArgs : EventArgs
    {
        public ClassicDataReceivedEventArgs(byte[] data)
        {
            Data = data ?? new byte[0];
        }

        public byte[] Data { get; private set; }
    }
}
