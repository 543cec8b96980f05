using System.Text;

namespace ForceView.Bluetooth
{
    /// <summary>
    /// Run modes a reading can report. RV1 replies carry none, so a reading from a peak request is
    /// marked as polled.
    /// </summary>
    internal static class RunMode
    {
        public const int Poll = 0;
    }

    /// <summary>
    /// Calibration modes a reading can report. 2 is PPT (see TonnageMonitorService); RV1 offers
    /// none.
    /// </summary>
    internal static class CalibMode
    {
        public const int None = 0;
    }

    public sealed partial class Rv1TonnageMonitorProtocol
    {
        /// <summary>
        /// Asks the monitor at the address for its peaks; the reply carries command 'N'.
        /// </summary>
        private static byte[] BuildPeakRequest(int address)
        {
            return BuildRequest(address, 'N');
        }

        /// <summary>
        /// Asks for the channel capacities; the reply carries command 'C'.
        /// </summary>
        private static byte[] BuildCapacityRequest(int address)
        {
            return BuildRequest(address, 'C');
        }

        /// <summary>
        /// Asks for the force capture, which comes back as a fixed 4052-byte binary block.
        /// </summary>
        private static byte[] BuildSignatureRequest(int address)
        {
            return BuildRequest(address, 'F');
        }

        /// <summary>
        /// A request frame is the address character, '+', the command character, "(??)" and CR, the
        /// same framing as BuildSimulatedPeakCommand. For example, the peak request for address 1 is
        /// "1+N(??)\r".
        /// </summary>
        private static byte[] BuildRequest(int address, char command)
        {
            return Encoding.ASCII.GetBytes((char)AddressToAscii(address) + "+" + command + "(??)\r");
        }
    }
}
