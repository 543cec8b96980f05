/*
 * Records the outcome of a demo command sent to a BLE device: the device address and name, a
 * success flag, an error message and an optional simulation percentage, all set only by the
 * internal constructors.
 */
namespace ForceView.Bluetooth
{
    public sealed class BleDemoCommandResult
    {
        /// <summary>
        /// This overload is for results that carry no simulation percentage; it passes null on to
        /// the full constructor.
        /// </summary>
        internal BleDemoCommandResult(
            ulong bluetoothAddress,
            string deviceName,
            bool succeeded,
            string errorMessage)
            : this(bluetoothAddress, deviceName, succeeded, errorMessage, null)
        {
        }

        internal BleDemoCommandResult(
            ulong bluetoothAddress,
            string deviceName,
            bool succeeded,
            string errorMessage,
            decimal? simulationPercentage)
        {
            BluetoothAddress = bluetoothAddress;
            // A null name is stored as an empty string so readers need no null check; ErrorMessage
            // is kept as given and may be null.
            DeviceName = deviceName ?? string.Empty;
            Succeeded = succeeded;
            ErrorMessage = errorMessage;
            SimulationPercentage = simulationPercentage;
        }

        public ulong BluetoothAddress { get; private set; }

        public string DeviceName { get; private set; }

        public bool Succeeded { get; private set; }

        public string ErrorMessage { get; private set; }

        public decimal? SimulationPercentage { get; private set; }
    }
}
