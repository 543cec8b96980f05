using System;

namespace ForceView.Bluetooth
{
    /// <summary>
    /// Appends and validates the CRC-16 used by RV2 packets.
    /// RV2 packets carry two CRC bytes, low byte first.
    /// </summary>
    public static class Rv2Crc16
    {
        /// <summary>
        /// Calculates the RV2 CRC over the supplied bytes.
        /// </summary>
        public static ushort Calculate(byte[] data, int offset, int count)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            if (offset < 0 || count < 0 || offset + count > data.Length)
                throw new ArgumentOutOfRangeException();

            // Start value 0xFFFF and reflected polynomial 0xA001, with no final XOR, are the
            // CRC-16/MODBUS parameters. The ASCII bytes "123456789" give 0x4B37, and an empty
            // range returns 0xFFFF.
            ushort crc = 0xFFFF;

            for (int index = offset; index < offset + count; index++)
            {
                crc ^= data[index];

                for (int bit = 0; bit < 8; bit++)
                {
                    bool outputBit = (crc & 0x0001) != 0;

                    crc >>= 1;

                    if (outputBit)
                        crc ^= 0xA001;
                }
            }

            return crc;
        }

        public static ushort Calculate(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            return Calculate(data, 0, data.Length);
        }

        /// <summary>
        /// Returns a new array containing the supplied payload followed
        /// by its CRC low byte and then CRC high byte.
        /// </summary>
        public static byte[] Append(byte[] payload)
        {
            if (payload == null)
                throw new ArgumentNullException("payload");

            ushort crc = Calculate(payload);
            byte[] result = new byte[payload.Length + 2];

            Buffer.BlockCopy(payload, 0, result, 0, payload.Length);

            // Low byte first. For example, CRC 0x4B37 is written as 0x37 then 0x4B.
            result[result.Length - 2] = (byte)(crc & 0xFF);
            result[result.Length - 1] = (byte)((crc >> 8) & 0xFF);

            return result;
        }

        /// <summary>
        /// Validates a packet whose final two bytes are CRC low/high bytes.
        /// The terminating carriage return must already be removed.
        /// </summary>
        public static bool IsValid(byte[] packet)
        {
            // At least one payload byte is required, so a packet made only of CRC bytes is
            // rejected.
            if (packet == null || packet.Length < 3)
                return false;

            int payloadLength = packet.Length - 2;
            ushort crc = Calculate(packet, 0, payloadLength);

            byte crcLow = (byte)(crc & 0xFF);
            byte crcHigh = (byte)((crc >> 8) & 0xFF);

            return packet[payloadLength] == crcLow &&
                   packet[payloadLength + 1] == crcHigh;
        }

        public static ushort GetReceivedCrc(byte[] packet)
        {
            if (packet == null || packet.Length < 2)
                throw new ArgumentException("The packet does not contain a CRC.", "packet");

            int offset = packet.Length - 2;
            // The bytes are read low first, matching Append. The byte pair 0x37, 0x4B gives
            // 0x4B37.
            return (ushort)(packet[offset] | (packet[offset + 1] << 8));
        }
    }
}
