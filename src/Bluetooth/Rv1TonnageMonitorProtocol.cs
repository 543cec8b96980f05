/*
 * Talks to an RV1 tonnage monitor through the shared classic client, using ASCII requests and
 * replies that end in CR, plus a fixed-length binary signature block. DetectAsync scans addresses
 * 0 to 31 with peak requests, keeps the first address whose reply validates, and caches that
 * reply. Every read and simulation call needs that address. The first read loads capacities and
 * the decimal point from a capacity reply. The cached detection reply is used by the first
 * ReadPeakAsync instead of a new request. Peak and capacity replies pass ValidateCommonReply and
 * are parsed as four-digit fields from offset 20. The signature block is scaled to tons with those
 * capacities.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using ForceView.Models;

namespace ForceView.Bluetooth
{
    /// <summary>
    ///     RV1 classic Bluetooth protocol backed by the shared classic SPP client.
    /// </summary>
    public sealed partial class Rv1TonnageMonitorProtocol :
        ITonnageMonitorProtocol,
        ITonnageMonitorSimulationProtocol
    {
        /// <summary>
        /// Used as the read terminator for every ASCII request. ValidateCommonReply also checks it
        /// as the last byte of each reply.
        /// </summary>
        private const byte ReplyDelimiter = 0x0D;

        private readonly ClassicTonnageMonitorClient _client;

        /// <summary>
        /// Null until DetectAsync finds a monitor. IsDetected and each public read check it first.
        /// It is also the address placed in every request.
        /// </summary>
        private int? _monitorAddress;
        /// <summary>
        /// Holds the peak reply received during detection, so the first ReadPeakAsync uses it
        /// instead of sending a second request. It is cleared once consumed.
        /// </summary>
        private byte[] _cachedPeakReply;

        // Loaded from the capacity reply.
        private int? _decimalPoint;
        /// <summary>
        /// Set only after a capacity reply parses fully. The reads check it so capacities load once
        /// per detection. _decimalPoint is also overwritten by every peak reading, so simulation
        /// uses whichever of the two was read last.
        /// </summary>
        private bool _capacitiesLoaded;
        /// <summary>
        /// Raw, unscaled capacity counts for five channels. The signature parser falls back to them
        /// when the block holds a zero capacity.
        /// </summary>
        private readonly int[] _capacities = new int[5];

        public Rv1TonnageMonitorProtocol(ClassicTonnageMonitorClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public TonnageMonitorProtocolType ProtocolType => TonnageMonitorProtocolType.Rv1;

        public bool IsDetected => _monitorAddress.HasValue;

        public int? MonitorAddress => _monitorAddress;

        public int[] Capacities
        {
            get
            {
                // Hands out a copy, so callers cannot change the array that signature parsing
                // reads for its fallback capacities.
                int[] result = new int[_capacities.Length];
                Array.Copy(_capacities, result, _capacities.Length);
                return result;
            }
        }

        public async Task DetectAsync()
        {
            // All state is cleared before scanning. A failed scan therefore leaves IsDetected
            // false, and the capacities are reloaded for whichever address answers.
            _monitorAddress = null;
            _cachedPeakReply = null;
            _decimalPoint = null;
            _capacitiesLoaded = false;
            Array.Clear(_capacities, 0, _capacities.Length);

            // Addresses are tried in ascending order with a 450 ms timeout each, so a silent link
            // takes about 32 × 0.45 ≈ 14.4 s before the final TimeoutException. Only timeouts are
            // caught, so any other exception from the client ends the scan.
            for (int address = 0; address <= 31; address++)
            {
                byte[] request = BuildPeakRequest(address);

                try
                {
                    byte[] reply = await _client.SendDelimitedRequestAsync(
                        request,
                        ReplyDelimiter,
                        450);

                    // An unparseable reply does not throw here; the loop just moves to the next
                    // address.
                    if (IsValidPeakReply(reply, address))
                    {
                        _monitorAddress = address;
                        _cachedPeakReply = reply;
                        return;
                    }
                }
                catch (TimeoutException)
                {
                    // Try the next protocol address.
                }
            }

            throw new TimeoutException("No RV1 monitor responded at addresses 0 through 31.");
        }

        public async Task<TonnageMonitorReading> ReadPeakAsync()
        {
            if (!_monitorAddress.HasValue)
                throw new InvalidOperationException("An RV1 monitor has not been detected.");

            // On the first call the capacity reply is read before the peak, so Capacities is
            // filled after the first reading even though peak parsing does not use it.
            if (!_capacitiesLoaded)
                await ReadCapacityAsync();

            byte[] reply;

            // The first reading after detection is the reply captured during the scan. Later
            // readings each send a fresh request with a 1000 ms timeout.
            if (_cachedPeakReply != null)
            {
                reply = _cachedPeakReply;
                _cachedPeakReply = null;
            }
            else
            {
                byte[] request = BuildPeakRequest(_monitorAddress.Value);

                reply = await _client.SendDelimitedRequestAsync(
                    request,
                    ReplyDelimiter,
                    1000);
            }

            TonnageMonitorReading result = ParsePeakReply(reply, _monitorAddress.Value);
            // Keeps the stored decimal point in step with what the monitor last reported, because
            // ConvertSimulatedPeakToRaw scales by it.
            _decimalPoint = result.DecimalPoint;

            return result;
        }

        public async Task<TonnageSignatureInfo> ReadSignatureAsync()
        {
            if (!_monitorAddress.HasValue)
                throw new InvalidOperationException("An RV1 monitor has not been detected.");

            // Capacities must be loaded before parsing, because ParseSignatureReply falls back to
            // _capacities for zero capacity words.
            if (!_capacitiesLoaded)
                await ReadCapacityAsync();

            // The binary signature has no delimiter, so it is read by length, with a 10 second
            // timeout.
            byte[] request = BuildSignatureRequest(_monitorAddress.Value);

            // Force capture reply: 4052 bytes.
            byte[] reply = await _client.SendFixedLengthRequestAsync(
                request,
                4052,
                10000);

            return ParseSignatureReply(reply);
        }

        public async Task WriteSimulatedPeaksAsync(
            double ch0,
            double ch1,
            double ch2,
            double ch3,
            double ch4)
        {
            if (!_monitorAddress.HasValue)
                throw new InvalidOperationException("An RV1 monitor has not been detected.");

            // Simulation needs only the decimal point, which either a capacity read or a peak read
            // supplies.
            if (!_decimalPoint.HasValue)
                await ReadCapacityAsync();

            double[] displayedValues = { ch0, ch1, ch2, ch3, ch4 };
            int[] rawValues = new int[5];

            // All five values are converted before anything is sent. One invalid value throws, and
            // no command is transmitted.
            for (int i = 0; i < rawValues.Length; i++)
                rawValues[i] = ConvertSimulatedPeakToRaw(displayedValues[i], i);

            byte[] command = BuildSimulatedPeakCommand(
                _monitorAddress.Value,
                rawValues);

            // Sent without waiting for any reply.
            await _client.SendAsync(command);
        }

        /// <summary>
        /// Callers check _monitorAddress before calling this. The flag is set only after
        /// ParseCapacityReply succeeds, so a failed parse is retried on the next read.
        /// </summary>
        private async Task ReadCapacityAsync()
        {
            byte[] request = BuildCapacityRequest(_monitorAddress.Value);

            byte[] reply = await _client.SendDelimitedRequestAsync(
                request,
                ReplyDelimiter,
                1000);

            ParseCapacityReply(reply, _monitorAddress.Value);
            _capacitiesLoaded = true;
        }

        private int ConvertSimulatedPeakToRaw(double displayedValue, int channel)
        {
            if (!_decimalPoint.HasValue)
                throw new InvalidOperationException("The RV1 decimal-point setting is unknown.");

            if (double.IsNaN(displayedValue) || double.IsInfinity(displayedValue))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(displayedValue),
                    "Simulation value for CH" + channel + " is not a finite number.");
            }

            if (displayedValue < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(displayedValue),
                    "Simulation value for CH" + channel + " cannot be negative.");
            }

            // Example: with decimal point 2, a displayed 12.345 becomes 1234.5, which rounds away
            // from zero to 1235.
            double scale = Math.Pow(10, _decimalPoint.Value);
            double rawValue = Math.Round(
                displayedValue * scale,
                0,
                MidpointRounding.AwayFromZero);

            // 9999 is the largest value the four-digit command field can hold. With decimal point
            // 2 the reported maximum is 9999 / 100 = 99.99.
            if (rawValue > 9999)
            {
                double maximumDisplayedValue = 9999 / scale;

                throw new ArgumentOutOfRangeException(
                    nameof(displayedValue),
                    "Simulation value for CH" + channel +
                    " exceeds the RV1 maximum of " +
                    maximumDisplayedValue.ToString(
                        "F" + _decimalPoint.Value,
                        CultureInfo.CurrentCulture) +
                    ".");
            }

            return (int)rawValue;
        }

        /// <summary>
        /// Layout: address character, '+', then for each channel 'N', the channel digit and a
        /// zero-padded four-digit value, then "(??)" and CR. Example: address 1 with all zeros
        /// gives "1+N00000N10000N20000N30000N40000(??)\r", 37 characters.
        /// </summary>
        private static byte[] BuildSimulatedPeakCommand(int address, int[] rawValues)
        {
            ValidateAddress(address);

            if (rawValues == null || rawValues.Length != 5)
                throw new ArgumentException("Exactly five RV1 channel values are required.", nameof(rawValues));

            var builder = new StringBuilder(42);

            // AddressToAscii adds the address to '0', so addresses 10 to 31 become the characters
            // after '9' (10 is ':').
            builder.Append((char)AddressToAscii(address));
            builder.Append('+');

            for (int channel = 0; channel < rawValues.Length; channel++)
            {
                int value = rawValues[channel];

                if (value < 0 || value > 9999)
                    throw new ArgumentOutOfRangeException(nameof(rawValues), "RV1 raw channel values must be between 0000 and 9999.");

                builder.Append('N');
                builder.Append(channel.ToString(CultureInfo.InvariantCulture));
                builder.Append(value.ToString("D4", CultureInfo.InvariantCulture));
            }

            builder.Append("(??)");
            builder.Append('\r');

            return Encoding.ASCII.GetBytes(builder.ToString());
        }

        /// <summary>
        /// Offsets 4 and 5 hold the channel-count and decimal-point digits. The five peaks are four
        /// ASCII digits each, at offsets 20, 24, 28, 32 and 36, divided by 10^decimalPoint.
        /// Example: decimal point 1 and field "0125" give 12.5. All five channels are filled
        /// whatever the channel count says.
        /// </summary>
        private static TonnageMonitorReading ParsePeakReply(byte[] reply, int expectedAddress)
        {
            ValidateCommonReply(reply, expectedAddress, 0x4E, "RV1 peak");

            int maxChannels = ParseSingleDigit(reply, 4, "maximum channels");
            int decimalPoint = ParseSingleDigit(reply, 5, "decimal point");

            // ParseSingleDigit already limits the value to 0–9. This narrows it to 0–4, the scales
            // the rest of the class formats and divides by.
            if (decimalPoint < 0 || decimalPoint > 4)
                throw new InvalidOperationException("The RV1 reply contained an invalid decimal-point setting.");

            double scale = Math.Pow(10, decimalPoint);

            TonnageMonitorReading result = new TonnageMonitorReading
            {
                ChannelCount = maxChannels,
                DecimalPoint = decimalPoint,
                RunMode = RunMode.Poll,
                CalibrationMode = CalibMode.None,
                Timestamp = DateTime.Now,
                Protocol = TonnageMonitorProtocolType.Rv1
            };

            for (int channel = 0; channel < 5; channel++)
            {
                int offset = 20 + channel * 4;

                int raw = ParseFixedDecimalField(
                    reply,
                    offset,
                    4,
                    "peak channel " + channel);

                result.Channels[channel] = (float)(raw / scale);
            }

            return result;
        }

        private void ParseCapacityReply(byte[] reply, int expectedAddress)
        {
            ValidateCommonReply(reply, expectedAddress, 0x43, "RV1 capacity");

            int maxChannels = ParseSingleDigit(reply, 4, "maximum channels");
            int decimalPoint = ParseSingleDigit(reply, 5, "decimal point");

            if (maxChannels < 0 || maxChannels > 9)
                throw new InvalidOperationException("The RV1 capacity reply contained an invalid channel setting.");

            if (decimalPoint < 0 || decimalPoint > 4)
                throw new InvalidOperationException("The RV1 capacity reply contained an invalid decimal-point setting.");

            // The decimal point is stored before the capacity fields are parsed. If a later field
            // throws, it stays set while the loaded flag stays false.
            _decimalPoint = decimalPoint;

            // The five capacity fields start at offset 20.
            for (int channel = 0; channel < 5; channel++)
            {
                int offset = 20 + channel * 4;

                // Stored as raw counts. Scaling by the decimal point happens only when the
                // signature is parsed.
                _capacities[channel] = ParseFixedDecimalField(
                    reply,
                    offset,
                    4,
                    "capacity channel " + channel);
            }
        }

        /// <summary>
        /// Runs the same header, digit and peak-field checks as ParsePeakReply, but turns any
        /// exception into false so detection can try the next address.
        /// </summary>
        private static bool IsValidPeakReply(byte[] reply, int expectedAddress)
        {
            try
            {
                ValidateCommonReply(reply, expectedAddress, 0x4E, "RV1 peak");
                ParseSingleDigit(reply, 4, "maximum channels");
                ParseSingleDigit(reply, 5, "decimal point");

                for (int channel = 0; channel < 5; channel++)
                {
                    ParseFixedDecimalField(
                        reply,
                        20 + channel * 4,
                        4,
                        "peak channel " + channel);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void ValidateCommonReply(
            byte[] reply,
            int expectedAddress,
            byte expectedCommand,
            string description)
        {
            // 41 bytes is the smallest reply that holds the last four-digit field (offsets 36 to
            // 39) followed by the CR at offset 40.
            if (reply == null || reply.Length < 41)
                throw new InvalidOperationException(description + " reply was incomplete.");

            if (reply[reply.Length - 1] != ReplyDelimiter)
                throw new InvalidOperationException(description + " reply was not terminated by CR.");

            // Compares against the same ASCII address character that requests are built with, so a
            // reply from another address on the link is rejected.
            if (reply[0] != AddressToAscii(expectedAddress))
                throw new InvalidOperationException(description + " reply came from an unexpected address.");

            // Offsets:
            // 0 address, 1 '+', 2 command, 3 '\'', then payload.
            if (reply[1] != (byte)'+')
                throw new InvalidOperationException(description + " reply did not contain the expected '+' marker.");

            if (reply[2] != expectedCommand)
                throw new InvalidOperationException(description + " reply contained an unexpected command.");

            if (reply[3] != (byte)'\'')
                throw new InvalidOperationException(description + " reply did not contain the expected apostrophe.");
        }

        /// <summary>
        /// Converts one ASCII digit byte to 0–9. Any other byte, or an offset outside the array,
        /// throws.
        /// </summary>
        private static int ParseSingleDigit(byte[] data, int offset, string fieldName)
        {
            if (data == null || offset < 0 || offset >= data.Length)
                throw new InvalidOperationException("The RV1 " + fieldName + " field was missing.");

            byte value = data[offset];

            if (value < (byte)'0' || value > (byte)'9')
                throw new InvalidOperationException("The RV1 " + fieldName + " field was not numeric.");

            return value - (byte)'0';
        }

        private static int ParseFixedDecimalField(
            byte[] data,
            int offset,
            int length,
            string fieldName)
        {
            if (data == null || offset < 0 || length <= 0 || offset + length > data.Length)
                throw new InvalidOperationException("The RV1 " + fieldName + " field was incomplete.");

            string text = Encoding.ASCII.GetString(data, offset, length);
            int value;

            // Only a leading sign is allowed, so "-012" parses, but a field padded with spaces
            // fails and throws.
            if (!int.TryParse(
                text,
                NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture,
                out value))
            {
                throw new InvalidOperationException(
                    "The RV1 " + fieldName + " field was invalid: '" + text + "'.");
            }

            return value;
        }

        private static byte AddressToAscii(int address)
        {
            ValidateAddress(address);
            return (byte)('0' + address);
        }

        private static void ValidateAddress(int address)
        {
            if (address < 0 || address > 31)
                throw new ArgumentOutOfRangeException(nameof(address));
        }

        /// <summary>
        /// Layout: 250 records of 16 bytes fill offsets 0 to 3999. Offset 4001 holds the decimal
        /// point as a binary value. Capacities are little-endian words at 4020 to 4029. Lost
        /// samples, sample rate and point count are big-endian words at 4046, 4048 and 4050.
        /// </summary>
        private TonnageSignatureInfo ParseSignatureReply(byte[] reply)
        {
            if (reply == null || reply.Length < 4052)
            {
                throw new InvalidOperationException(
                    "The RV1 signature reply was incomplete. Expected " +
                    4052 + " bytes but received " +
                    (reply == null ? 0 : reply.Length) + ".");
            }

            // Read as a binary number, unlike the ASCII digit in the peak and capacity replies.
            int decimalPoint = reply[4001];

            if (decimalPoint < 0 || decimalPoint > 4)
                throw new InvalidOperationException(
                    "The RV1 signature contained an invalid decimal-point setting.");

            int lostSamples = ReadUInt16BigEndian(reply, 4046);
            int sampleRate = ReadUInt16BigEndian(reply, 4048);
            int pointCount = ReadUInt16BigEndian(reply, 4050);

            int[] rawCapacities = new int[5];

            for (int i = 0; i < 5; i++)
            {
                // CH_1 starts at signature offset 4020, CH_2 at 4022.
                int offset = 4020 + i * 2;

                // Little-endian, unlike the big-endian header words read just above.
                rawCapacities[i] = ReadUInt16LittleEndian(reply, offset);

                if (rawCapacities[i] <= 0)
                {
                    // A zero capacity in the signature block falls back
                    // to the already-read capacity.
                    rawCapacities[i] = _capacities[i];
                }
            }

            // Lost samples above 1 set the spacing of points in milliseconds. Example: 4 gives x
            // values 0, 4, 8, and so on up to 996; otherwise the spacing is 1.
            double xInterval = lostSamples > 1 ? lostSamples : 1.0;
            double decimalDivisor = Math.Pow(10.0, decimalPoint);

            TonnageSignatureInfo result = new TonnageSignatureInfo
            {
                Protocol = TonnageMonitorProtocolType.Rv1,
                XAxisType = SignatureXAxisType.TimeMilliseconds,
                DecimalPoint = decimalPoint,
                LostSamples = lostSamples,
                SampleRate = sampleRate,
                PointCount = pointCount > 0 ? pointCount : 250,
                XInterval = xInterval,
                CapturedAt = DateTime.Now,
                Approved = false
            };

            // The arrays always hold 250 points, whatever PointCount reports.
            result.XValues = new double[250];
            result.Channels = CreateSignatureArrays(250);
            result.CcmChannels = CreateSignatureArrays(250);
            result.Capacities = new double[5];

            for (int channel = 0; channel < 5; channel++)
                result.Capacities[channel] = rawCapacities[channel] / decimalDivisor;

            for (int point = 0; point < 250; point++)
            {
                int record = point * 16;

                result.XValues[point] = point * xInterval;

                // Byte 3 of each record is shared by every channel's CCM trace, and bytes 4 to 8
                // hold the five channel samples.
                int ccmRaw = reply[record + 3];

                for (int channel = 0; channel < 5; channel++)
                {
                    int channelRaw = reply[record + 4 + channel];

                    result.Channels[channel][point] = ConvertSignatureByteToTons(
                        channelRaw,
                        rawCapacities[channel],
                        decimalDivisor);

                    result.CcmChannels[channel][point] = ConvertSignatureByteToTons(
                        ccmRaw,
                        rawCapacities[channel],
                        decimalDivisor);
                }
            }

            return result;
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
        /// Byte 64 is zero, and 128 counts equal one full capacity. Example: capacity 1000, decimal
        /// point 1 and byte 128 give (64 × 1000 / 128) / 10 = 50 tons, while byte 0 gives −50.
        /// </summary>
        private static double ConvertSignatureByteToTons(
            int rawValue,
            int rawCapacity,
            double decimalDivisor)
        {
            return ((rawValue - 64.0) * rawCapacity / 128.0) / decimalDivisor;
        }

        private static int ReadUInt16BigEndian(byte[] data, int offset)
        {
            ValidateUInt16Offset(data, offset);

            // Example: bytes 0x01, 0xF4 give 500.
            return (data[offset] << 8) | data[offset + 1];
        }

        private static int ReadUInt16LittleEndian(byte[] data, int offset)
        {
            ValidateUInt16Offset(data, offset);

            // Example: bytes 0xF4, 0x01 give 500.
            return data[offset] | (data[offset + 1] << 8);
        }

        private static void ValidateUInt16Offset(byte[] data, int offset)
        {
            // Both bytes of the word must lie inside the array. For the 4052-byte signature,
            // offset 4050 is the last valid one.
            if (data == null || offset < 0 || offset + 1 >= data.Length)
                throw new ArgumentOutOfRangeException(nameof(offset));
        }
    }
}
