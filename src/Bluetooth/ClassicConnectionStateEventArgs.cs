/*
 * Event data carrying a ClassicConnectionState value and a message; a null message is stored as an
 * empty string, so handlers need no null check.
 */
using System;

namespace ForceView.Bluetooth
{
    public sealed class ClassicConnectionStateEventArgs : EventArgs
    {
        public ClassicConnectionStateEventArgs(ClassicConnectionState state, string message)
        {
            State = state;
            Message = message ?? string.Empty;
        }

        public ClassicConnectionState State { get; private set; }

        public string Message { get; private set; }
    }
}
