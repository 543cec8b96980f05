/*
 * Translates the service's protocol calls into RV2 frames on a shared ClassicTonnageMonitorClient
 * and decodes the replies into model objects. Peak reads and detection go to the client's own RV2
 * methods. PPT and simulated-peak writes build a fixed header plus big-endian words, append an
 * Rv2Crc16 checksum, send the frame, and then check the 8-byte acknowledgment the client matches.
 * Signature decoding and simulated-peak scaling both need the channel capacities and decimal point
 * from a peak reading, so they use the client's cached LastPeakReading or fetch a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using ForceView.Models;

namespace ForceView.Bluetooth
{
    public sealed class Rv2TonnageMonitorProtocol : ITonnageMonitorProtocol, ITonnageMonitorSimulationProtocol, ITonnageMonitorPptProtocol
    {
        /// <summary>
        /// Shared with the service and any other protocol object built on the same client, so
        /// detection state and the last peak reading live in the client rather than here.
        /// </summary>
        private readonly ClassicTonnageMonitorClient _client;

        public Rv2TonnageMonitorProtocol(ClassicTonnageMonitorClient client)
        {
            if (client == null)
                throw new ArgumentNullException("client");

            _client = client;
        }

        public TonnageMonitorProtocolType ProtocolType
        {
            get { return TonnageMonitorProtocolType.Rv2; }
        }

        public bool IsDetected
        {
            // Both conditions are needed because the write methods build their frames around
            // MonitorAddress.
            get { return _client.IsRv2 && _client.MonitorAddress.HasValue; }
        }

        public async Task DetectAsync()
        {
            await _client.DetectRv2Async(true);
        }

        public async Task<TonnageMonitorReading> ReadPeakAsync()
        {
            var peak = await _client.ReadRv2PeakAsync();

            var reading = new TonnageMonitorReading
            {
                ChannelCount = peak.MaximumChannels,
                DecimalPoint = peak.DecimalPoint,
                RunMode = peak.RunMode,
                CalibrationMode = peak.CalibrationMode,
                Timestamp = DateTime.Now,
                Protocol = TonnageMonitorProtocolType.Rv2
            };

            // Tons is copied index-for-index, so it must hold at least as many entries as
            // reading.Channels.
            for (var index = 0; index < reading.Channels.Length; index++)
                reading.Channels[index] = peak.Tons[index];

            // The decimal point is clamped to 0..4 before use, so the divisor ranges from 1 to
            // 10000; for example, DecimalPoint 2 turns a raw capacity of 25000 into 250.00.
            var divisor = Math.Pow(10, Math.Max(0, Math.Min(4, peak.DecimalPoint)));

            for (var index = 0; index < reading.Capacities.Length; index++)
                reading.Capacities[index] = peak.RawCapacities[index] / divisor;

            return reading;
        }

        public async Task<TonnageSignatureInfo> ReadSignatureAsync()
        {
            if (!IsDetected)
                throw new InvalidOperationException("An RV2 monitor has not been detected.");

            // Reuses the client's cached peak when one exists and only queries the monitor when it
            // is null; the peak supplies the capacities and decimal point that ParseSignatureReply
            // needs.
            var peak = _client.LastPeakReading;

            if (peak == null)
                peak = await _client.ReadRv2PeakAsync();

            var rawSignature = await _client.ReadRv2SignatureAsync();

            return ParseSignatureReply(rawSignature, peak);
        }

        public async Task<TonnageMonitorPptInfo> ReadPptAsync()
        {
            if (!IsDetected)
                throw new InvalidOperationException("An RV2 monitor has not been detected.");

            var reply = await _client.ReadRv2PptAsync();

            // 36 bytes is the minimum accepted length; the loop below reads only bytes 16 through
            // 23.
            if (reply == null || reply.Length < 36)
                throw new InvalidOperationException("The RV2 PPT reply was incomplete.");

            var info = new TonnageMonitorPptInfo();

            for (var channel = 1; channel <= 4; channel++)
            {
                // Channels 1..4 map to offsets 16, 18, 20 and 22. RawValues and Channels are
                // indexed from 1, so slot 0 is left untouched.
                var offset = 14 + channel * 2;
                var rawValue = (ushort)((reply[offset] << 8) | reply[offset + 1]);

                info.RawValues[channel] = rawValue;
                // Raw words are in tenths, so a raw value of 1234 becomes 123.4.
                info.Channels[channel] = rawValue / 10.0;
            }

            info.Timestamp = DateTime.Now;

            return info;
        }

        public async Task WritePptAsync(double ch1, double ch2, double ch3, double ch4)
        {
            if (!IsDetected || !_client.MonitorAddress.HasValue)
                throw new InvalidOperationException("An RV2 monitor has not been detected.");

            // All four values are converted, and checked for range, before anything is sent, so
            // one bad input aborts the whole write.
            var rawPpt = new[]
            {
                ConvertPptToRaw(ch1, 1),
                ConvertPptToRaw(ch2, 2),
                ConvertPptToRaw(ch3, 3),
                ConvertPptToRaw(ch4, 4)
            };

            var address = _client.MonitorAddress.Value;
            var command = BuildPptWriteCommand(address, rawPpt);

            var acknowledgment = await _client.SendMatchingRequestAsync(
                command,
                received => FindPptWriteReply(received, address),
                2000);

            ValidatePptWriteReply(acknowledgment, address);
        }

        private static ushort ConvertPptToRaw(double value, int channel)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new ArgumentOutOfRangeException("value", "PPT for CH" + channel + " is not a finite number.");

            // The upper limit is 6553.5 because that times ten is 65535, the largest ushort.
            if (value < 0 || value > 6553.5)
                throw new ArgumentOutOfRangeException("value", "PPT for CH" + channel + " must be between 0.0 and 6553.5.");

            // The value is scaled to tenths and rounded half away from zero, so 12.34 becomes 123,
            // 12.35 becomes 124, and 6553.5 becomes 65535.
            return (ushort)Math.Round(
                value * 10.0,
                0,
                MidpointRounding.AwayFromZero);
        }

        private static byte[] BuildPptWriteCommand(byte address, ushort[] rawPpt)
        {
            if (rawPpt == null || rawPpt.Length != 4)
                throw new ArgumentException("Exactly four PPT values are required.", "rawPpt");

            // Byte-for-byte packet:
            // [addr] 42 01 01 02 61 12 04 01 01 00 00 02 FF CH1H CH1L CH2H CH2L CH3H CH3L CH4H CH4L CRCL CRCH
            var payload = new byte[22];

            // Bytes 1 to 13 are constant header bytes taken from the packet layout above; only the
            // address and the four channel words vary.
            payload[0] = address;
            payload[1] = 0x42;
            payload[2] = 0x01;
            payload[3] = 0x01;
            payload[4] = 0x02;
            payload[5] = 0x61;
            payload[6] = 0x12;
            payload[7] = 0x04;
            payload[8] = 0x01;
            payload[9] = 0x01;
            payload[10] = 0x00;
            payload[11] = 0x00;
            payload[12] = 0x02;
            payload[13] = 0xFF;

            // Each word is written high byte first, at offsets 14, 16, 18 and 20.
            for (var index = 0; index < rawPpt.Length; index++)
            {
                var value = rawPpt[index];
                var offset = 14 + index * 2;

                payload[offset] = (byte)((value >> 8) & 0xFF);
                payload[offset + 1] = (byte)(value & 0xFF);
            }

            // Rv2Crc16.Append produces the complete frame to send, with the checksum added after
            // the 22 payload bytes.
            return Rv2Crc16.Append(payload);
        }

        /// <summary>
        /// Slides an 8-byte window across everything received so far and returns the first window
        /// whose address, header bytes, length field of 8 and CRC all match. Returns null when no
        /// window matches, including when fewer than 8 bytes have arrived.
        /// </summary>
        private static byte[] FindPptWriteReply(IList<byte> received, byte expectedAddress)
        {
            if (received == null || received.Count < 8)
                return null;

            for (var index = 0; index <= received.Count - 8; index++)
            {
                if (received[index] != expectedAddress
                    || received[index + 1] != 0x42
                    || received[index + 2] != 0x01
                    || received[index + 3] != 0x01)
                {
                    continue;
                }

                // The length field is the big-endian pair at window bytes 4 and 5.
                var dataLength = (received[index + 4] << 8) | received[index + 5];

                if (dataLength != 8)
                    continue;

                // Only the 8-byte window is copied, and the CRC is checked over exactly those 8
                // bytes.
                var candidate = new byte[8];

                for (var candidateIndex = 0; candidateIndex < 8; candidateIndex++)
                    candidate[candidateIndex] = received[index + candidateIndex];

                if (Rv2Crc16.IsValid(candidate))
                    return candidate;
            }

            return null;
        }

        private static void ValidatePptWriteReply(byte[] reply, byte expectedAddress)
        {
            // Repeats each check on the returned array, so every failure, including a null result,
            // ends in an exception with its own message.
            if (reply == null || reply.Length != 8)
                throw new InvalidOperationException("The RV2 PPT write acknowledgment was incomplete.");

            if (reply[0] != expectedAddress
                || reply[1] != 0x42
                || reply[2] != 0x01
                || reply[3] != 0x01)
            {
                throw new InvalidOperationException("The RV2 PPT write acknowledgment contained an unexpected command header.");
            }

            var reportedDataLength = (reply[4] << 8) | reply[5];

            if (reportedDataLength != 8)
            {
                throw new InvalidOperationException(
                    "The RV2 monitor reported writing " + reportedDataLength + " PPT data bytes instead of 8.");
            }

            if (!Rv2Crc16.IsValid(reply))
                throw new InvalidOperationException("The RV2 PPT write acknowledgment failed CRC validation.");
        }

        public async Task WriteSimulatedPeaksAsync(double ch0, double ch1, double ch2, double ch3, double ch4)
        {
            if (!IsDetected || !_client.MonitorAddress.HasValue)
                throw new InvalidOperationException("An RV2 monitor has not been detected.");

            // Index 0 here is CH0, so simulation covers five channels, while PPT covers channels 1
            // to 4.
            var displayedValues = new[] { ch0, ch1, ch2, ch3, ch4 };
            // Stays true only if every value is exactly zero. In that case the frame is sent with
            // all-zero words and no capacity lookup happens, so clearing works even without a
            // cached peak.
            var clearRequested = true;

            for (var index = 0; index < displayedValues.Length; index++)
            {
                var displayedValue = displayedValues[index];

                // All five inputs are validated before any peak read or send takes place.
                if (double.IsNaN(displayedValue) || double.IsInfinity(displayedValue))
                    throw new ArgumentOutOfRangeException("displayedValues", "Simulation value for CH" + index + " is not a finite number.");

                if (displayedValue < 0)
                    throw new ArgumentOutOfRangeException("displayedValues", "Simulation value for CH" + index + " cannot be negative.");

                if (displayedValue != 0)
                    clearRequested = false;
            }

            // Left as zeros in the clear case.
            var scaledValues = new ushort[5];

            if (!clearRequested)
            {
                var peak = _client.LastPeakReading;

                if (peak == null)
                    peak = await _client.ReadRv2PeakAsync();

                if (peak == null || peak.RawCapacities == null || peak.RawCapacities.Length < 5)
                    throw new InvalidOperationException("RV2 channel capacities are unavailable.");

                // Uses the same 0..4 decimal-point clamp as ReadPeakAsync, so capacities here
                // match the ones shown in readings.
                var decimalPoint = Math.Max(0, Math.Min(4, peak.DecimalPoint));
                var displayedDivisor = Math.Pow(10, decimalPoint);

                for (var channel = 0; channel < scaledValues.Length; channel++)
                {
                    // For example, a raw capacity of 1000 with decimal point 1 gives a displayed
                    // capacity of 100.0.
                    var channelCapacity = peak.RawCapacities[channel] / displayedDivisor;

                    scaledValues[channel] = ConvertSimulatedPeakToScaledWord(
                        displayedValues[channel],
                        channelCapacity,
                        channel);
                }
            }

            var address = _client.MonitorAddress.Value;
            var command = BuildSimulatedPeakCommand(address, scaledValues);

            var acknowledgment = await _client.SendMatchingRequestAsync(
                command,
                received => FindSimulatedPeakWriteReply(received, address),
                2000);

            ValidateSimulatedPeakWriteReply(acknowledgment, address);
        }

        /// <summary>
        /// Works like FindPptWriteReply, but with header byte 2 equal to 0x00 and a required length
        /// field of 10; the matched window is still 8 bytes long.
        /// </summary>
        private static byte[] FindSimulatedPeakWriteReply(IList<byte> received, byte expectedAddress)
        {
            if (received == null || received.Count < 8)
                return null;

            for (var index = 0; index <= received.Count - 8; index++)
            {
                if (received[index] != expectedAddress
                    || received[index + 1] != 0x42
                    || received[index + 2] != 0x00
                    || received[index + 3] != 0x01)
                {
                    continue;
                }

                var dataLength = (received[index + 4] << 8) | received[index + 5];

                if (dataLength != 10)
                    continue;

                var candidate = new byte[8];

                for (var candidateIndex = 0; candidateIndex < 8; candidateIndex++)
                    candidate[candidateIndex] = received[index + candidateIndex];

                if (Rv2Crc16.IsValid(candidate))
                    return candidate;
            }

            return null;
        }

        private static void ValidateSimulatedPeakWriteReply(byte[] reply, byte expectedAddress)
        {
            if (reply == null || reply.Length != 8)
                throw new InvalidOperationException("The RV2 simulated-peak acknowledgment was incomplete.");

            if (reply[0] != expectedAddress
                || reply[1] != 0x42
                || reply[2] != 0x00
                || reply[3] != 0x01)
            {
                throw new InvalidOperationException("The RV2 simulated-peak acknowledgment contained an unexpected command header.");
            }

            var reportedDataLength = (reply[4] << 8) | reply[5];

            if (reportedDataLength != 10)
            {
                throw new InvalidOperationException(
                    "The RV2 monitor reported writing " + reportedDataLength + " data bytes instead of 10.");
            }

            if (!Rv2Crc16.IsValid(reply))
                throw new InvalidOperationException("The RV2 simulated-peak acknowledgment failed CRC validation.");
        }

        /// <summary>
        /// Maps a displayed value onto 0..1024 in proportion to the channel's capacity. For
        /// example, 50 on a capacity of 100 becomes 512, and 100 becomes 1024.
        /// </summary>
        private static ushort ConvertSimulatedPeakToScaledWord(double displayedValue, double channelCapacity, int channel)
        {
            // A zero or non-finite capacity would make the ratio meaningless, so it is rejected
            // rather than divided by.
            if (channelCapacity <= 0 || double.IsNaN(channelCapacity) || double.IsInfinity(channelCapacity))
                throw new InvalidOperationException("RV2 capacity for CH" + channel + " is unavailable or invalid.");

            // A displayed full-scale reading becomes 1024, the maximum valid RV2
            // scaled-word value.
            var scaled = Math.Round(
                (displayedValue / channelCapacity) * 1024.0,
                0,
                MidpointRounding.AwayFromZero);

            // Only values above capacity can reach this branch, since negatives were rejected
            // earlier. For example, 101 on a capacity of 100 rounds to 1034 and is refused.
            if (scaled < 0 || scaled > 1024)
            {
                throw new ArgumentOutOfRangeException(
                    "displayedValue",
                    "Simulation value for CH" + channel + " must be between zero and its configured capacity of "
                    + channelCapacity.ToString("0.####", CultureInfo.CurrentCulture) + ".");
            }

            return (ushort)scaled;
        }

        private static byte[] BuildSimulatedPeakCommand(byte address, ushort[] scaledValues)
        {
            if (scaledValues == null || scaledValues.Length != 5)
                throw new ArgumentException("Exactly five RV2 channel values are required.", "scaledValues");

            // [Address] 42 00 01 02 60 32 05 01 01 00 00 02 FF [10 data bytes] CRCL CRCH
            var payload = new byte[24];

            payload[0] = address;
            payload[1] = 0x42;
            payload[2] = 0x00;
            payload[3] = 0x01;
            payload[4] = 0x02;
            payload[5] = 0x60;
            payload[6] = 0x32;
            payload[7] = 0x05;
            payload[8] = 0x01;
            payload[9] = 0x01;
            payload[10] = 0x00;
            payload[11] = 0x00;
            payload[12] = 0x02;
            payload[13] = 0xFF;

            // Five big-endian words fill offsets 14 to 23, giving the 10 data bytes that the
            // acknowledgment's length field must report.
            for (var channel = 0; channel < scaledValues.Length; channel++)
            {
                var value = scaledValues[channel];
                var offset = 14 + channel * 2;

                payload[offset] = (byte)((value >> 8) & 0xFF);
                payload[offset + 1] = (byte)(value & 0xFF);
            }

            return Rv2Crc16.Append(payload);
        }

        /// <summary>
        /// Reads 250 points in which each of the five channels has its own 500-byte block starting
        /// at offset 24, followed by one shared 500-byte block at offset 2524. Each block holds one
        /// big-endian word per point.
        /// </summary>
        private static TonnageSignatureInfo ParseSignatureReply(byte[] reply, Rv2PeakReading peak)
        {
            // 3026 bytes covers the 24-byte lead-in, the 3000 bytes of blocks and two further
            // bytes. The last word read sits at 3022 and 3023.
            if (reply == null || reply.Length < 3026)
            {
                throw new InvalidOperationException(
                    "The RV2 signature reply was incomplete. Expected "
                    + 3026
                    + " bytes but received "
                    + (reply == null ? 0 : reply.Length) + ".");
            }

            // Checked after the length check, so a short reply is reported first even when peak is
            // null.
            if (peak == null)
                throw new ArgumentNullException("peak");

            if (peak.RawCapacities == null || peak.RawCapacities.Length < 5)
                throw new InvalidOperationException("RV2 channel capacities are unavailable.");

            var decimalPoint = Math.Max(0, Math.Min(4, peak.DecimalPoint));
            var displayedDivisor = Math.Pow(10, decimalPoint);

            // LostSamples and SampleRate are fixed at zero, and Approved starts false.
            var signature = new TonnageSignatureInfo
            {
                Protocol = TonnageMonitorProtocolType.Rv2,
                XAxisType = SignatureXAxisType.PositionDegrees,

                DecimalPoint = decimalPoint,
                LostSamples = 0,
                SampleRate = 0,
                PointCount = 250,
                XInterval = 1.0,
                CapturedAt = DateTime.Now,
                Approved = false
            };

            signature.XValues = new double[250];
            signature.Channels = CreateSignatureArrays(250);
            signature.CcmChannels = CreateSignatureArrays(250);
            // Capacities use displayed units, but the per-point conversion below takes the raw
            // capacity together with the divisor, so both end up in the same units.
            signature.Capacities = new double[5];

            for (var channel = 0; channel < 5; channel++)
                signature.Capacities[channel] = peak.RawCapacities[channel] / displayedDivisor;

            for (var point = 0; point < 250; point++)
            {
                // X runs from 35 to 284 in steps of 1.0, matching XInterval.
                signature.XValues[point] = point + 35.0;

                for (var channel = 0; channel < 5; channel++)
                {
                    // For example, channel 2 at point 10 reads offset 24 + 1000 + 20 = 1044.
                    var normalpOffset = 24 + channel * 500 + point * 2;
                    var rawNormalp = ReadUInt16BigEndian(reply, normalpOffset);
                    var normalizedNormalp = NormalizeRv2SignatureWord(rawNormalp);

                    signature.Channels[channel][point] =
                        ConvertNormalizedValueToTons(
                            normalizedNormalp,
                            peak.RawCapacities[channel],
                            displayedDivisor);
                }

                var ccmOffset = 24 + 2500 + point * 2;
                var rawCcm = ReadUInt16BigEndian(reply, ccmOffset);
                // A single shared word per point is scaled by each channel's capacity, so all five
                // CCM arrays have the same shape in proportion to their capacities.
                var normalizedCcm = NormalizeRv2SignatureWord(rawCcm);

                for (var channel = 0; channel < 5; channel++)
                {
                    signature.CcmChannels[channel][point] =
                        ConvertNormalizedValueToTons(
                            normalizedCcm,
                            peak.RawCapacities[channel],
                            displayedDivisor);
                }
            }

            return signature;
        }

        private static double[][] CreateSignatureArrays(int sampleCount)
        {
            return new[]
            {
                new double[sampleCount],
                new double[sampleCount],
                new double[sampleCount],
                new double[sampleCount],
                new double[sampleCount]
            };
        }

        /// <summary>
        /// The division is integer division and truncates toward zero. For example, raw 1536 gives
        /// 128, raw 1024 gives 64, and raw 500 gives -12 / 8 = -1.
        /// </summary>
        private static int NormalizeRv2SignatureWord(int rawWord)
        {
            return (rawWord - 512) / 8;
        }

        /// <summary>
        /// A normalized 64 maps to zero tons and each step of 128 equals one full raw capacity. For
        /// example, 128 with raw capacity 5000 and divisor 10 gives (64 × 5000 / 128) / 10 = 250.
        /// </summary>
        private static double ConvertNormalizedValueToTons(
            int normalizedValue,
            int rawCapacity,
            double decimalDivisor)
        {
            return ((normalizedValue - 64.0) * rawCapacity / 128.0) / decimalDivisor;
        }

        private static int ReadUInt16BigEndian(byte[] data, int offset)
        {
            // Requires both bytes to lie inside the array, so the highest valid offset is Length −
            // 2.
            if (data == null || offset < 0 || (offset + 1) >= data.Length)
                throw new ArgumentOutOfRangeException("offset");

            return (data[offset] << 8) | data[offset + 1];
        }
    }
}
