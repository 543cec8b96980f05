/*
 * Manages a Bluetooth RFCOMM link to a tonnage monitor and runs a protocol over it that allows one
 * outstanding request at a time. ConnectAsync opens the socket and starts ReadLoopAsync, which
 * passes each received chunk to DataReceived and to ProcessReceivedBytes. That method appends to a
 * shared buffer under _receiveLock and completes whichever waiting reply the buffered bytes
 * satisfy: a matcher, a fixed length or a delimiter. The Send…RequestAsync methods register that
 * waiting reply, write the request and race it against a timeout. The RV2 reads need
 * DetectRv2Async first, because it stores the monitor address used in their requests;
 * ReleaseResourcesAsync cancels any waiting reply and clears that detection on every teardown.
 */
using ForceView.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace ForceView.Bluetooth
{
    /// <summary>
    /// Shared Bluetooth Classic/RFCOMM client for tonnage monitors.
    ///
    /// Connection flow:
    ///
    ///     1. Open the already-paired RFCOMM service.
    ///     2. Connect a Windows StreamSocket to service.ConnectionHostName and
    ///        service.ConnectionServiceName.
    ///     3. Attach DataReader and DataWriter to socket.InputStream and
    ///        socket.OutputStream.
    ///     4. Send framed commands and parse the replies.
    ///
    /// Fixed-length, delimited and matched request/response reads are supported;
    /// every received chunk is also raised through DataReceived.
    /// </summary>
    public sealed class ClassicTonnageMonitorClient : IDisposable
    {
        /// <summary>
        /// Guards _receiveBuffer and every _pending* field, which the read loop and the request
        /// methods touch from different continuations.
        /// </summary>
        private readonly object _receiveLock = new object();
        /// <summary>
        /// Accumulates bytes across chunks until a waiting reply is satisfied. Each request method
        /// clears it before registering, so bytes that arrive before a request are never counted in
        /// its reply.
        /// </summary>
        private readonly List<byte> _receiveBuffer = new List<byte>();

        private RfcommDeviceService _service;
        private StreamSocket _socket;
        private DataReader _reader;
        private DataWriter _writer;
        /// <summary>
        /// Cleared by disconnect, by teardown and by a read loop that ends on its own; the loop
        /// checks it after every read.
        /// </summary>
        private bool _readLoopRunning;
        /// <summary>
        /// Set only while DisconnectAsync runs, so a read loop ending at that moment does not
        /// report a lost connection or tear down twice.
        /// </summary>
        private bool _disconnecting;
        private bool _disposed;
        /// <summary>
        /// At most one of the three pending completions is non-null at a time; each request method
        /// throws if another is already set.
        /// </summary>
        private TaskCompletionSource<byte[]> _pendingReply;
        /// <summary>
        /// Zero means no fixed-length reply is expected; ProcessReceivedBytes requires it to be
        /// positive before slicing.
        /// </summary>
        private int _pendingReplyLength;
        private TaskCompletionSource<byte[]> _pendingDelimitedReply;
        private byte _pendingReplyDelimiter;
        private TaskCompletionSource<byte[]> _pendingMatchingReply;
        /// <summary>
        /// Called under _receiveLock with the whole buffer; it returns the reply bytes, or null to
        /// keep waiting for more data.
        /// </summary>
        private Func<IList<byte>, byte[]> _pendingReplyMatcher;

        public event EventHandler<ClassicDataReceivedEventArgs> DataReceived;
        public event EventHandler<ClassicConnectionStateEventArgs> ConnectionStateChanged;
        public event EventHandler<Rv2PeakReadingEventArgs> PeakReadingReceived;
        public event EventHandler<ClassicErrorEventArgs> Error;

        public ClassicConnectionState State { get; private set; }

        public bool IsConnected => State == ClassicConnectionState.Connected;

        public string DeviceName { get; private set; } = string.Empty;

        public bool IsRv2 { get; private set; }

        /// <summary>
        /// Set by DetectRv2Async from byte 0 of the discovery reply and cleared on teardown; every
        /// RV2 read puts it first in its request.
        /// </summary>
        public byte? MonitorAddress { get; private set; }

        public event EventHandler<Rv2MonitorDetectedEventArgs> Rv2MonitorDetected;

        public async Task ConnectAsync(string deviceId, string deviceName)
        {
            // ThrowIfDisposed comes first, so a disposed client fails before any argument check or
            // state change.
            ThrowIfDisposed();

            if (string.IsNullOrWhiteSpace(deviceId))
            {
                throw new ArgumentException("A Bluetooth service ID is required.", nameof(deviceId));
            }

            // Reconnecting first tears down the old connection, which cancels any request still
            // waiting.
            if (State != ClassicConnectionState.Disconnected)
            {
                await DisconnectAsync();
            }

            SetState(ClassicConnectionState.Connecting, "Connecting...");

            try
            {
                // DeviceId is the RFCOMM service ID of the paired device.
                DeviceName = deviceName ?? string.Empty;
                // A null result, for example when the service can't be opened, is turned into an
                // exception so the catch block below runs the same cleanup as any other failure.
                _service = await RfcommDeviceService.FromIdAsync(deviceId);

                if (_service == null)
                {
                    throw new InvalidOperationException("Windows could not open the selected RFCOMM service.");
                }

                _socket = new StreamSocket();

                await _socket.ConnectAsync(
                    _service.ConnectionHostName,
                    _service.ConnectionServiceName,
                    SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication);

                // Partial lets LoadAsync(1024) in the read loop complete as soon as any bytes
                // arrive instead of waiting for all 1024, which the chunk-based reply matching
                // depends on.
                _reader = new DataReader(_socket.InputStream)
                {
                    InputStreamOptions = InputStreamOptions.Partial
                };
                _writer = new DataWriter(_socket.OutputStream);

                // State becomes Connected before the read loop starts, because the request methods
                // refuse to send unless IsConnected is true.
                SetState(
                    ClassicConnectionState.Connected,
                    $"Connected to {(string.IsNullOrWhiteSpace(DeviceName) ? "Bluetooth device" : DeviceName)}");

                _readLoopRunning = true;
                // Do not await the loop: it must read for the lifetime of the connection.
                _ = ReadLoopAsync();
            }
            catch (Exception ex)
            {
                // Releases whatever was created before the failure, such as a service opened
                // without a socket connection, then reports the failure and rethrows to the
                // caller.
                await ReleaseResourcesAsync();
                SetState(ClassicConnectionState.Disconnected, "Connection failed.");
                RaiseError("Unable to connect to the Bluetooth Classic device.", ex);
                throw;
            }
        }

        public async Task SendAsync(byte[] data)
        {
            ThrowIfDisposed();

            // _writer is also checked because teardown nulls it, and it may run after a lost
            // connection.
            if (!IsConnected || _writer == null)
            {
                throw new InvalidOperationException("The tonnage monitor is not connected.");
            }

            if (data == null || data.Length == 0)
            {
                throw new ArgumentException("No data was supplied.", nameof(data));
            }

            try
            {
                // WriteBytes only fills the writer's buffer; StoreAsync commits those bytes to the
                // socket stream and FlushAsync pushes them out.
                _writer.WriteBytes(data);
                await _writer.StoreAsync();
                await _writer.FlushAsync();
            }
            catch (Exception ex)
            {
                // The Error event and the rethrown exception both report the failure: listeners
                // learn of it, and the awaiting request method stops before starting its timeout.
                RaiseError("Unable to send data to the tonnage monitor.", ex);
                throw;
            }
        }

        public async Task DisconnectAsync()
        {
            // A second call made while one is running returns at once instead of releasing
            // resources twice.
            if (_disposed || _disconnecting)
            {
                return;
            }

            _disconnecting = true;

            try
            {
                // Cleared before teardown so the read loop, waking on the disposed stream, sees
                // that the stop was intended.
                _readLoopRunning = false;
                await ReleaseResourcesAsync();
            }
            finally
            {
                _disconnecting = false;
                // Runs even if teardown throws, so State always ends as Disconnected; the state
                // event is raised again even if the client was already disconnected.
                SetState(ClassicConnectionState.Disconnected, "Disconnected.");
            }
        }

        private async Task ReadLoopAsync()
        {
            // A loop left over from an earlier connection sees another reader and leaves the
            // current connection alone.
            DataReader reader = _reader;

            try
            {
                // The loop reads through _reader; comparing it with the captured reader tells
                // whether it still belongs to this connection.
                while (_readLoopRunning && _reader != null)
                {
                    // Completes with the number of bytes loaded, up to 1024. Zero means the remote
                    // side closed the stream, which ends the loop as an unexpected loss.
                    uint available = await _reader.LoadAsync(1024);
                    // All three conditions are checked after the await, because a disconnect or
                    // reconnect may have happened while the read was pending.
                    if (!_readLoopRunning || available == 0 || !ReferenceEquals(_reader, reader))
                    {
                        break;
                    }

                    byte[] data = new byte[available];
                    _reader.ReadBytes(data);

                    // Every chunk is published unfiltered before reply matching, so listeners also
                    // see echoes and unsolicited bytes.
                    DataReceived?.Invoke(this, new ClassicDataReceivedEventArgs(data));
                    ProcessReceivedBytes(data);
                }
            }
            catch (ObjectDisposedException)
            {
                // Normal when the socket is disposed from DisconnectAsync.
            }
            catch (Exception readEx)
            {
                // Errors are reported only for the current connection when nobody asked it to
                // stop; errors caused by a disconnect or reconnect stay silent.
                if (!_disconnecting && _readLoopRunning && ReferenceEquals(_reader, reader))
                {
                    RaiseError("The Bluetooth receive connection was lost.", readEx);
                }
            }
            finally
            {
                // After DisconnectAsync, _reader is null, and after a reconnect it is a new
                // reader; in both cases this loop is stale and must not touch the live connection.
                bool currentLoop = ReferenceEquals(_reader, reader);
                bool unexpectedLoss = currentLoop && !_disconnecting && _readLoopRunning;
                if (currentLoop)
                {
                    _readLoopRunning = false;
                }
                if (unexpectedLoss)
                {
                    // An unrequested end, such as a zero-byte read or a read error, cancels any
                    // waiting request and moves the client to Disconnected with "Connection
                    // lost.".
                    await ReleaseResourcesAsync();
                    SetState(ClassicConnectionState.Disconnected, "Connection lost.");
                }
            }
        }

        /// <summary>
        /// Matching runs in a fixed priority: matcher, then fixed length, then delimiter. At most
        /// one completion fires per chunk, because each later check requires the earlier ones to
        /// have found nothing.
        /// </summary>
        private void ProcessReceivedBytes(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }

            TaskCompletionSource<byte[]> completion = null;
            byte[] reply = null;
            TaskCompletionSource<byte[]> delimitedCompletion = null;
            byte[] delimitedReply = null;
            TaskCompletionSource<byte[]> matchingCompletion = null;
            byte[] matchingReply = null;

            lock (_receiveLock)
            {
                // Bytes are appended even when no request is waiting, so the next request method's
                // Clear is what discards them.
                _receiveBuffer.AddRange(data);

                // Scan the entire buffered response for the expected
                // validated reply.
                if (_pendingMatchingReply != null && _pendingReplyMatcher != null)
                {
                    byte[] matched = _pendingReplyMatcher(_receiveBuffer);
                    if (matched != null)
                    {
                        matchingReply = matched;
                        matchingCompletion = _pendingMatchingReply;
                        _pendingMatchingReply = null;
                        _pendingReplyMatcher = null;
                        // The whole buffer is dropped after a match, including bytes before and
                        // after the matched window, because the matcher reports no position.
                        _receiveBuffer.Clear();
                    }
                }

                if (matchingCompletion == null &&
                    _pendingReply != null &&
                    _pendingReplyLength > 0 &&
                    _receiveBuffer.Count >= _pendingReplyLength)
                {
                    // Example: with 92 expected, chunks of 60 and then 50 bytes complete the
                    // request at 110 buffered bytes; the first 92 are returned and the last 18
                    // stay buffered.
                    reply = _receiveBuffer.GetRange(0, _pendingReplyLength).ToArray();
                    _receiveBuffer.RemoveRange(0, _pendingReplyLength);
                    completion = _pendingReply;
                    _pendingReply = null;
                    _pendingReplyLength = 0;
                }

                if (matchingCompletion == null &&
                    completion == null &&
                    _pendingDelimitedReply != null)
                {
                    // Example: for buffered bytes 31 32 0D 33 and delimiter 0D, index is 2 and
                    // length is 3, so 31 32 0D is returned and 33 stays buffered.
                    int index = _receiveBuffer.IndexOf(_pendingReplyDelimiter);
                    if (index >= 0)
                    {
                        int length = index + 1;
                        delimitedReply = _receiveBuffer.GetRange(0, length).ToArray();
                        _receiveBuffer.RemoveRange(0, length);
                        delimitedCompletion = _pendingDelimitedReply;
                        _pendingDelimitedReply = null;
                        _pendingReplyDelimiter = 0;
                    }
                }

                // Beyond 16 KB the unmatched buffer is emptied, so a pending reply can complete
                // only from bytes received after that point.
                if (_receiveBuffer.Count > 16 * 1024)
                {
                    _receiveBuffer.Clear();
                }
            }

            // Completions are set after the lock is released, so continuations that run inline on
            // TrySetResult never execute while _receiveLock is held.
            completion?.TrySetResult(reply);
            delimitedCompletion?.TrySetResult(delimitedReply);
            matchingCompletion?.TrySetResult(matchingReply);
        }

        /// <summary>
        /// Sends a request and returns the first reply that the matcher
        /// extracts from the received bytes.
        /// </summary>
        public async Task<byte[]> SendMatchingRequestAsync(
            byte[] request,
            Func<IList<byte>, byte[]> replyMatcher,
            int timeoutMilliseconds)
        {
            ThrowIfDisposed();

            if (!IsConnected)
            {
                throw new InvalidOperationException("The tonnage monitor is not connected.");
            }

            if (request == null || request.Length == 0)
            {
                throw new ArgumentException("The request is empty.", nameof(request));
            }

            if (replyMatcher == null)
            {
                throw new ArgumentNullException(nameof(replyMatcher));
            }

            // A fresh completion per call lets the finally block below clear the pending fields
            // only if they still hold this call's request.
            TaskCompletionSource<byte[]> completion = new TaskCompletionSource<byte[]>();

            lock (_receiveLock)
            {
                if (_pendingReply != null || _pendingDelimitedReply != null || _pendingMatchingReply != null)
                {
                    throw new InvalidOperationException("Another monitor request is already waiting for a reply.");
                }

                // Clearing before registering, inside the same lock, keeps bytes received before
                // the request out of the matcher's input.
                _receiveBuffer.Clear();

                _pendingMatchingReply = completion;
                _pendingReplyMatcher = replyMatcher;
            }

            try
            {
                // If sending throws, no timeout starts; the finally block unregisters the matcher
                // and the exception reaches the caller.
                await SendAsync(request);

                // The timeout is measured from the end of the send. If it wins the race, the
                // completion is simply abandoned and the finally block unregisters it.
                Task delayTask = Task.Delay(timeoutMilliseconds);
                Task completedTask = await Task.WhenAny(completion.Task, delayTask);

                if (completedTask != completion.Task)
                {
                    throw new TimeoutException(
                        $"The tonnage monitor did not respond within {timeoutMilliseconds} ms.");
                }

                // Awaiting the completed task returns the reply, or throws TaskCanceledException
                // if teardown cancelled it during the wait.
                return await completion.Task;
            }
            finally
            {
                lock (_receiveLock)
                {
                    // The reference check leaves a newer request's registration untouched, since
                    // teardown or a completed reply may already have replaced or cleared these
                    // fields.
                    if (ReferenceEquals(_pendingMatchingReply, completion))
                    {
                        _pendingMatchingReply = null;
                        _pendingReplyMatcher = null;
                    }
                }
            }
        }

        private static byte[] FindRv2DiscoveryReply(IList<byte> received)
        {
            // Returning null keeps the request pending; the next chunk reruns this scan from
            // offset 0 over the larger buffer.
            if (received == null || received.Count < 6)
            {
                return null;
            }

            // A six-byte window slides one byte at a time, so leading bytes are skipped. For 10
            // buffered bytes, offsets 0 through 4 are tried. Byte 0 carries the address that
            // DetectRv2Async reads; the probe's broadcast address 0xFF marks its echo, not a reply.
            for (int offset = 0; offset <= received.Count - 6; offset++)
            {
                byte[] candidate =
                {
                    received[offset],
                    received[offset + 1],
                    received[offset + 2],
                    received[offset + 3],
                    received[offset + 4],
                    received[offset + 5]
                };

                // A discovery reply has CMD=0x41, STA=0x01, LEN=0x00 and a valid CRC.
                if (candidate[0] != 0xFF && candidate[1] == 0x41 && candidate[2] == 0x01 &&
                    candidate[3] == 0x00 && Rv2Crc16.IsValid(candidate))
                {
                    // The returned array is a copy of the window, so clearing the shared buffer
                    // afterwards does not change it.
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Sends a request and returns the bytes up to and including the first
        /// delimiter.
        /// </summary>
        public async Task<byte[]> SendDelimitedRequestAsync(byte[] request, byte delimiter, int timeoutMilliseconds)
        {
            ThrowIfDisposed();

            if (!IsConnected)
            {
                throw new InvalidOperationException("The tonnage monitor is not connected.");
            }

            if (request == null || request.Length == 0)
            {
                throw new ArgumentException("The request is empty.", nameof(request));
            }

            TaskCompletionSource<byte[]> completion = new TaskCompletionSource<byte[]>();

            lock (_receiveLock)
            {
                if (_pendingMatchingReply != null || _pendingReply != null || _pendingDelimitedReply != null)
                {
                    throw new InvalidOperationException("Another monitor request is already waiting for a reply.");
                }

                _receiveBuffer.Clear();
                _pendingDelimitedReply = completion;
                // The delimiter byte itself is included in the returned reply, as the slice in
                // ProcessReceivedBytes takes index + 1 bytes.
                _pendingReplyDelimiter = delimiter;
            }

            try
            {
                await SendAsync(request);

                Task delayTask = Task.Delay(timeoutMilliseconds);
                Task completedTask = await Task.WhenAny(completion.Task, delayTask);
                if (completedTask != completion.Task)
                {
                    throw new TimeoutException($"The tonnage monitor did not respond within {timeoutMilliseconds} ms.");
                }

                return await completion.Task;
            }
            finally
            {
                lock (_receiveLock)
                {
                    if (ReferenceEquals(_pendingDelimitedReply, completion))
                    {
                        // Teardown already resets _pendingReplyDelimiter, and ProcessReceivedBytes
                        // resets it when it matches; here only the completion reference is
                        // cleared.
                        _pendingDelimitedReply = null;
                    }
                }
            }
        }

        /// <summary>
        /// Public entry point for fixed-length exchanges; all checks and timeout handling are in
        /// SendRequestAsync.
        /// </summary>
        public Task<byte[]> SendFixedLengthRequestAsync(byte[] request, int expectedReplyLength, int timeoutMilliseconds)
        {
            return SendRequestAsync(request, expectedReplyLength, timeoutMilliseconds);
        }

        private async Task<byte[]> SendRequestAsync(byte[] request, int expectedReplyLength, int timeoutMilliseconds)
        {
            ThrowIfDisposed();

            if (!IsConnected)
            {
                throw new InvalidOperationException("The tonnage monitor is not connected.");
            }

            if (request == null || request.Length == 0)
            {
                throw new ArgumentException("The request is empty.", nameof(request));
            }

            // A zero or negative length is rejected because ProcessReceivedBytes would never
            // complete it; a positive length completes only once that many bytes are buffered.
            if (expectedReplyLength <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(expectedReplyLength));
            }

            TaskCompletionSource<byte[]> completion = new TaskCompletionSource<byte[]>();

            lock (_receiveLock)
            {
                // Checks and registration share one lock, so two concurrent requests cannot both
                // pass the check.
                if (_pendingMatchingReply != null || _pendingReply != null || _pendingDelimitedReply != null)
                {
                    throw new InvalidOperationException("Another monitor request is already waiting for a reply.");
                }

                _receiveBuffer.Clear();
                _pendingReply = completion;
                _pendingReplyLength = expectedReplyLength;
            }

            try
            {
                await SendAsync(request);

                Task delayTask = Task.Delay(timeoutMilliseconds);
                Task completedTask = await Task.WhenAny(completion.Task, delayTask);

                if (completedTask != completion.Task)
                {
                    throw new TimeoutException(
                        $"The tonnage monitor did not respond within {timeoutMilliseconds} ms.");
                }

                // Extra bytes beyond the expected length stay buffered until the next request
                // method clears them.
                return await completion.Task;
            }
            finally
            {
                lock (_receiveLock)
                {
                    if (ReferenceEquals(_pendingReply, completion))
                    {
                        _pendingReply = null;
                        _pendingReplyLength = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Sends the RV2 discovery probe. A valid RV2 DEVICE_REPLY confirms
        /// that the connected peer uses RV2 framing.
        /// </summary>
        public async Task<byte> DetectRv2Async(bool useChecksumBypass = false)
        {
            ThrowIfDisposed();

            // The checksum bypass sends a fixed "__" trailer instead of the CRC-16.
            byte[] baseRequest = { 0xFF, 0x41, 0x01, 0x00 };
            // Both branches produce six bytes: the four fixed request bytes followed by either the
            // appended CRC or the two-character trailer.
            byte[] request = useChecksumBypass
                ? new byte[] { 0xFF, 0x41, 0x01, 0x00, (byte)'_', (byte)'_' }
                : Rv2Crc16.Append(baseRequest);

            // The matcher only accepts a window with a valid CRC, so the bypass changes only what
            // is sent, not what is accepted.
            byte[] reply = await SendMatchingRequestAsync(request, FindRv2DiscoveryReply, 2500);
            // Re-checks length and CRC on the returned six bytes, so a malformed reply fails with
            // the detailed CRC message instead of storing an address.
            ValidateRv2Reply(reply, 6, "RV2 discovery");

            // The address is stored before IsRv2 is set; the RV2 read methods require both.
            MonitorAddress = reply[0];
            IsRv2 = true;
            Rv2MonitorDetected?.Invoke(this, new Rv2MonitorDetectedEventArgs(reply[0], reply));
            return reply[0];
        }

        /// <summary>
        /// Accepts either exactly six valid bytes or a valid six-byte tail. Example: for 12 bytes,
        /// an echoed request followed by the reply, the tail starts at index 6.
        /// </summary>
        private static byte[] ExtractRv2DiscoveryReply(byte[] received)
        {
            if (received == null)
            {
                throw new InvalidOperationException("The RV2 discovery response was empty.");
            }

            if (received.Length == 6 && Rv2Crc16.IsValid(received))
            {
                return received;
            }

            // The request echo may precede the discovery reply; use the
            // validated six-byte tail.
            if (received.Length >= 6)
            {
                byte[] tail = new byte[6];
                Array.Copy(received, received.Length - 6, tail, 0, tail.Length);
                if (Rv2Crc16.IsValid(tail))
                {
                    return tail;
                }
            }

            // The hex dump of every received byte is included to show what arrived instead of a
            // valid reply.
            throw new InvalidOperationException(
                "A valid RV2 discovery response could not be found after the echoed request.\n\n" +
                "Received bytes: " + BitConverter.ToString(received));
        }

        /// <summary>
        /// Frames a packet as address, command bytes, then the appended CRC. Example: address 01
        /// with three command bytes gives four bytes before the CRC; null commands frame the
        /// address alone.
        /// </summary>
        private static byte[] BuildRv2Packet(byte address, params byte[] commandBytes)
        {
            if (commandBytes == null)
            {
                commandBytes = new byte[0];
            }

            byte[] packet = new byte[commandBytes.Length + 1];
            packet[0] = address;
            if (commandBytes.Length > 0)
            {
                System.Buffer.BlockCopy(commandBytes, 0, packet, 1, commandBytes.Length);
            }
            return Rv2Crc16.Append(packet);
        }

        /// <summary>
        /// Checks length first, so the CRC lookup below never reads a reply shorter than the
        /// minimum.
        /// </summary>
        private static void ValidateRv2Reply(byte[] reply, int minimumLength, string description)
        {
            if (reply == null || reply.Length < minimumLength)
            {
                throw new InvalidOperationException($"{description} reply was shorter than expected.");
            }

            if (!Rv2Crc16.IsValid(reply))
            {
                ushort received = Rv2Crc16.GetReceivedCrc(reply);
                // The CRC is computed over every byte except the last two, which hold the received
                // CRC.
                ushort calculated = Rv2Crc16.Calculate(reply, 0, reply.Length - 2);
                throw new InvalidOperationException(
                    $"{description} reply failed CRC validation.\n\n" +
                    $"Reply bytes: {BitConverter.ToString(reply)}\n" +
                    $"Received CRC: 0x{received:X4}\n" +
                    $"Calculated CRC: 0x{calculated:X4}.");
            }
        }

        /// <summary>
        /// Checks Rv2Crc16 against two fixed frames: one whole frame must validate, and appending
        /// the CRC to a four-byte probe must give the exact six-byte frame shown.
        /// </summary>
        private static void VerifyCrcImplementation()
        {
            byte[] discovery = { 0x00, 0x41, 0x01, 0x00, 0x51, 0xa0 };
            if (!Rv2Crc16.IsValid(discovery))
            {
                throw new InvalidOperationException("RV2 CRC self-test failed.");
            }

            byte[] probeWithoutCrc = { 0xff, 0x41, 0x01, 0x00 };
            byte[] probeWithCrc = { 0xff, 0x41, 0x01, 0x00, 0x61, 0xb4 };
            byte[] built = Rv2Crc16.Append(probeWithoutCrc);
            if (!built.SequenceEqual(probeWithCrc))
            {
                throw new InvalidOperationException("RV2 transmit CRC self-test failed.");
            }
        }

        /// <summary>
        /// Last peak reading returned by the RV2 peak command.
        /// </summary>
        public Rv2PeakReading LastPeakReading { get; private set; }

        /// <summary>
        /// Reads the monitor's peak block in a one-shot request/reply exchange.
        /// </summary>
        public async Task<Rv2PeakReading> ReadRv2PeakAsync()
        {
            ThrowIfDisposed();

            // Both flags are cleared on every teardown, so DetectRv2Async must be run again after
            // each reconnect.
            if (!IsRv2 || !MonitorAddress.HasValue)
            {
                throw new InvalidOperationException("An RV2 monitor has not been detected.");
            }

            byte address = MonitorAddress.Value;

            byte[] request = Rv2Crc16.Append(new byte[]
            {
                address, 0x41, 0x01, 0x04,
                0x02, 0x60, 0x32, 0x05, 0x01, 0x01, 0x00, 0x00, 0x02, 0x00,
                0x02, 0x60, 0x2a, 0x05, 0x01, 0x01, 0x00, 0x00, 0x02, 0x00,
                0x02, 0x60, 0x0a, 0x01, 0x01, 0x01, 0x00, 0x00, 0x02, 0x00,
                0x02, 0x60, 0x0e, 0x0c, 0x01, 0x01, 0x00, 0x00, 0x02, 0x00
            });

            // Waits for exactly 92 bytes for up to 2000 ms; fewer bytes within that time raise
            // TimeoutException.
            byte[] reply = await SendRequestAsync(request, 92, 2000);
            ValidateRv2Reply(reply, 92, "RV2 peak");

            // Stored and published only after length and CRC validation, so LastPeakReading never
            // holds a reply that failed the check.
            Rv2PeakReading reading = ParseRv2PeakReply(reply);
            LastPeakReading = reading;
            PeakReadingReceived?.Invoke(this, new Rv2PeakReadingEventArgs(reading));
            return reading;
        }

        /// <summary>
        /// Optional protocol identification read.
        /// </summary>
        public async Task<byte[]> ReadRv2SignatureAsync()
        {
            ThrowIfDisposed();

            if (!IsRv2 || !MonitorAddress.HasValue)
            {
                throw new InvalidOperationException("An RV2 monitor has not been detected.");
            }

            byte address = MonitorAddress.Value;
            byte[] request = Rv2Crc16.Append(new byte[] { address, 0x41, 0x01, 0x02, 0x03, 0x06, 0x46, 0x05, 0x01, 0x00, 0x00, 0x01, 0xF4, 0x00, 0x03, 0x66, 0x46, 0x01, 0x01, 0x00, 0x00, 0x01, 0xF4, 0x00 });
            // The reply is long, so this read waits up to 10 seconds for all 3026 bytes before
            // timing out.
            byte[] reply = await SendRequestAsync(request, 3026, 10000);
            ValidateRv2Reply(reply, 3026, "RV2 signature");
            return reply;
        }

        /// <summary>
        /// Reads the bounded PPT table in a one-shot request/reply exchange.
        /// </summary>
        public async Task<byte[]> ReadRv2PptAsync()
        {
            ThrowIfDisposed();

            if (!IsRv2 || !MonitorAddress.HasValue)
            {
                throw new InvalidOperationException("An RV2 monitor has not been detected.");
            }

            byte address = MonitorAddress.Value;
            byte[] request = Rv2Crc16.Append(new byte[]
            {
                address, 0x41, 0x01, 0x01, 0x02, 0x60, 0x12, 0x0a, 0x01, 0x01,
                0x00, 0x00, 0x02, 0x00
            });

            // Returns the 36 validated bytes unparsed; interpreting them is left to the caller.
            byte[] reply = await SendRequestAsync(request, 36, 2000);
            ValidateRv2Reply(reply, 36, "RV2 PPT");
            return reply;
        }

        private static Rv2PeakReading ParseRv2PeakReply(byte[] reply)
        {
            // Reply layout, zero-based:
            //   [44-53]  five big-endian channel peaks
            //   [54-63]  five big-endian channel capacities
            //   [65]     run mode
            //   [66]     maximum channel count
            //   [69]     decimal point
            //   [88]     calibration mode
            const int firstPeak = 44;

            // The length is checked here as well as in ValidateRv2Reply, so the fixed offsets
            // below, up to index 88, are always in range.
            if (reply == null || reply.Length < 92)
            {
                throw new InvalidOperationException("The RV2 peak reply is incomplete.");
            }

            Rv2PeakReading reading = new Rv2PeakReading
            {
                RawReply = reply,
                MaximumChannels = reply[66],
                DecimalPoint = Clamp(reply[69], 0, 4),
                RunMode = reply[65],
                CalibrationMode = reply[88]
            };

            for (int channel = 0; channel < 5; channel++)
            {
                int peakOffset = firstPeak + (channel * 2);
                int capacityOffset = 54 + (channel * 2);
                int rawPeak = ReadUInt16BigEndian(reply, peakOffset);
                int rawCapacity = ReadUInt16BigEndian(reply, capacityOffset);

                reading.RawPeaks[channel] = rawPeak;
                reading.RawCapacities[channel] = rawCapacity;

                // Example: raw peak 512, raw capacity 200 and decimal point 1 give 512 × 200 /
                // 1024 / 10 = 10.0 tons.
                double divisor = Math.Pow(10.0, reading.DecimalPoint);
                reading.Tons[channel] = (float)(((double)rawPeak * rawCapacity) / 1024.0 / divisor);
            }

            return reading;
        }

        private static int ReadUInt16BigEndian(byte[] data, int offset)
        {
            // Both bytes must be in range; for a 92-byte reply the largest accepted offset is 90.
            if (data == null || offset < 0 || offset + 1 >= data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            // The first byte is the high byte: 01 2C gives 300.
            return (data[offset] << 8) | data[offset + 1];
        }

        private static int Clamp(int value, int minimum, int maximum)
        {
            if (value < minimum) return minimum;
            if (value > maximum) return maximum;
            return value;
        }

        /// <summary>
        /// Runs on disconnect, on a failed connect and on a lost connection. Any waiting request is
        /// cancelled, so its caller gets TaskCanceledException instead of a timeout.
        /// </summary>
        private Task ReleaseResourcesAsync()
        {
            _readLoopRunning = false;
            lock (_receiveLock)
            {
                if (_pendingReply != null)
                {
                    _pendingReply.TrySetCanceled();
                }
                _pendingReply = null;
                _pendingReplyLength = 0;
                _receiveBuffer.Clear();

                if (_pendingDelimitedReply != null)
                {
                    _pendingDelimitedReply.TrySetCanceled();
                }
                _pendingDelimitedReply = null;
                _pendingReplyDelimiter = 0;

                _pendingMatchingReply?.TrySetCanceled();
                _pendingMatchingReply = null;
                _pendingReplyMatcher = null;
            }

            // The detection result belongs to this connection; a new connection must detect the
            // monitor again.
            IsRv2 = false;
            MonitorAddress = null;

            if (_reader != null)
            {
                try
                {
                    // Detaching keeps disposal of the reader and writer from closing the socket
                    // streams; the socket is disposed on its own below.
                    _reader.DetachStream();
                }
                catch
                {
                    // Ignore detach failures during teardown.
                }

                // _reader becomes null here, which marks any running read loop as stale and stops
                // it from raising errors or tearing down again.
                _reader.Dispose();
                _reader = null;
            }

            if (_writer != null)
            {
                try
                {
                    _writer.DetachStream();
                }
                catch
                {
                    // Ignore detach failures during teardown.
                }

                _writer.Dispose();
                _writer = null;
            }

            if (_socket != null)
            {
                _socket.Dispose();
                _socket = null;
            }

            if (_service != null)
            {
                _service.Dispose();
                _service = null;
            }

            // No step here awaits anything, so the returned task is always already complete.
            return Task.CompletedTask;
        }

        private void SetState(ClassicConnectionState state, string message)
        {
            // The event is skipped only when the state is unchanged and no message is given; every
            // call in this class passes a message, so each call raises it.
            if (State == state && string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            State = state;
            ConnectionStateChanged?.Invoke(this, new ClassicConnectionStateEventArgs(state, message));
        }

        private void RaiseError(string message, Exception exception)
        {
            Error?.Invoke(this, new ClassicErrorEventArgs(message, exception));
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(typeof(ClassicTonnageMonitorClient).FullName);
            }
        }

        public void Dispose()
        {
            // An open connection is released first. ReleaseResourcesAsync finishes synchronously,
            // so the wait cannot block, and DisconnectAsync returns at once after Dispose.
            DisconnectAsync().GetAwaiter().GetResult();
            // The flag is set only after disconnecting, because DisconnectAsync returns at once
            // once _disposed is true and would skip the teardown.
            _disposed = true;
        }
    }
}
