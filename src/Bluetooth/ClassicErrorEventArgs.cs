/*
 * Event data pairing an error message with an optional exception; the message falls back to empty
 * when null, while the exception is kept as given.
 */
using System;

namespace ForceView.Bluetooth
{
    public sealed class ClassicErrorEventArgs : EventArgs
    {
        public ClassicErrorEventArgs(string message, Exception exception)
        {
            Message = message ?? string.Empty;
            Exception = exception;
        }

        public string Message { get; private set; }

        public Exception Exception { get; private set; }
    }
}
