/*
 * Owns one Bluetooth client and manages the device session through it: connect, detect the
 * protocol, then read, poll, capture signatures, or read and write PPT and simulated peaks through
 * the detected protocol object. Every exchange with the monitor waits on a one-slot semaphore, so
 * polling reads, signature captures and writes take turns on the shared client instead of
 * interleaving replies. The intended order is ConnectAsync, then DetectProtocolAsync, then any
 * request or StartPolling. Connecting, detecting, disconnecting and a Disconnected state event all
 * clear the protocol and cached results, so detection must be repeated after each of them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ForceView.Models;

namespace ForceView.Bluetooth
{
    /// <summary>
    /// Coordinates the reusable Bluetooth client with RV1/RV2 protocol
    /// detection and peak decoding.
    ///
    /// The service probes RV2 first and searches for RV1 only after the
    /// RV2 inquiry times out.
    ///
    /// The service does not draw signatures, rotate values, or modify the WPF
    /// controls. It only owns the device connection and emits completed readings.
    /// </summary>
    public sealed class TonnageMonitorService : IDisposable
    {
        /// <summary>
        /// Subscribed in the constructor and unsubscribed in Dispose; each protocol object is built
        /// on this same instance.
        /// </summary>
        private readonly ClassicTonnageMonitorClient _client = new ClassicTonnageMonitorClient();
        /// <summary>
        /// One slot, so only one request and reply exchange runs at a time. Every request method
        /// waits here and releases in a finally block.
        /// </summary>
        private readonly SemaphoreSlim _requestGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Null until detection succeeds. Request methods check it before doing anything.
        /// </summary>
        private ITonnageMonitorProtocol _protocol;
        private CancellationTokenSource _pollCancellation;
        private Task _pollTask;
        /// <summary>
        /// Set around each poll read so an overlapping iteration skips its read; StopPolling also
        /// clears it.
        /// </summary>
        private bool _pollRequestInProgress;
        private bool _disposed;
        /// <summary>
        /// Detection sets this to 400 before the RV1 search and to 1000 once RV1 is found; a
        /// successful RV2 detection leaves it unchanged.
        /// </summary>
        private int _pollIntervalMilliseconds = 400;

        public TonnageMonitorService()
        {
            _client.ConnectionStateChanged += Client_ConnectionStateChanged;
            _client.DataReceived += Client_DataReceived;
            _client.Error += Client_Error;
        }

        public event EventHandler<TonnageReadingEventArgs> ReadingReceived;
        public event EventHandler<ClassicConnectionStateEventArgs> ConnectionStateChanged;
        public event EventHandler<TonnageMonitorStatusEventArgs> StatusChanged;
        public event EventHandler<ClassicDataReceivedEventArgs> RawDataReceived;
        public event EventHandler<ClassicErrorEventArgs> Error;

        public ClassicConnectionState ConnectionState => _client.State;
        public bool IsConnected => _client.IsConnected;
        /// <summary>
        /// StopPolling nulls the source, so this turns false immediately even while the loop is
        /// still finishing a read.
        /// </summary>
        public bool IsPolling => _pollCancellation != null && !_pollCancellation.IsCancellationRequested;
        public TonnageMonitorProtocolType ProtocolType => _protocol == null
            ? TonnageMonitorProtocolType.Unknown
            : _protocol.ProtocolType;
        public bool SupportsSimulationWrites => _protocol is ITonnageMonitorSimulationProtocol;
        /// <summary>
        /// Needs at least one peak reading with calibration mode 2 since the last detection;
        /// WritePptAsync enforces the same rule, but ReadPptAsync does not.
        /// </summary>
        public bool SupportsPpt => _protocol is ITonnageMonitorPptProtocol
            && LastReading != null
            && LastReading.CalibrationMode == 2;
        public TonnageMonitorReading LastReading { get; private set; }
        public TonnageSignatureInfo LastSignature { get; private set; }
        public string ConnectedDeviceName { get; private set; }
        public string ConnectedServiceId { get; private set; }

        public int PollIntervalMilliseconds
        {
            get { return _pollIntervalMilliseconds; }
            set
            {
                // Out-of-range values are clamped rather than rejected, so 50 becomes 100 and 8000
                // becomes 5000. The poll loop reads this on every delay, so a change applies to
                // the next wait.
                if (value < 100)
                    value = 100;

                if (value > 5000)
                    value = 5000;

                _pollIntervalMilliseconds = value;
            }
        }

        /// <summary>
        /// Connect to a Bluetooth service. The protocol is not guessed here;
        /// it is detected after the connection is open.
        /// </summary>
        public async Task ConnectAsync(string serviceId, string deviceName)
        {
            ThrowIfDisposed();

            // Old detection and results are cleared before connecting, so nothing from a previous
            // device carries over.
            StopPolling();
            _protocol = null;
            LastReading = null;
            LastSignature = null;

            await _client.ConnectAsync(serviceId, deviceName);

            // A null service id is stored as empty, and a blank device name is replaced with a
            // placeholder.
            ConnectedServiceId = serviceId ?? string.Empty;
            ConnectedDeviceName = string.IsNullOrWhiteSpace(deviceName)
                ? "(Unnamed device)"
                : deviceName;
        }

        /// <summary>
        /// Detect whether the connected monitor responds to the RV2 peak command.
        /// If it does not respond, check for an RV1 monitor.
        /// </summary>
        public async Task DetectProtocolAsync()
        {
            ThrowIfDisposed();

            if (!_client.IsConnected)
                throw new InvalidOperationException("The tonnage monitor is not connected.");

            // Cleared before taking the gate, so while detection runs the service reports the
            // Unknown protocol and request methods refuse to start.
            StopPolling();
            _protocol = null;
            LastReading = null;
            LastSignature = null;

            // StopPolling does not wait for a read already in flight, so detection waits on the
            // gate like every other request.
            await _requestGate.WaitAsync();

            try
            {
                RaiseStatus("Checking for an RV2 monitor...");

                var rv2 = new Rv2TonnageMonitorProtocol(_client);

                try
                {
                    // Only a TimeoutException falls through to the RV1 search; any other failure
                    // propagates with _protocol still null.
                    await rv2.DetectAsync();
                    _protocol = rv2;
                    RaiseStatus("RV2 monitor detected.");
                    return;
                }
                catch (TimeoutException)
                {
                    // The RV2 command produced no valid reply. Treat this strictly as an
                    // RV2 detection timeout and continue with the RV1 search.
                }

                PollIntervalMilliseconds = 400;
                RaiseStatus("RV2 not detected. Searching for an RV1 monitor...");

                var rv1 = new Rv1TonnageMonitorProtocol(_client);

                // If RV1 detection throws, the exception propagates after the gate is released and
                // _protocol stays null.
                await rv1.DetectAsync();
                _protocol = rv1;
                PollIntervalMilliseconds = 1000;

                RaiseStatus("RV1 monitor detected at address " + rv1.MonitorAddress.Value + ".");
            }
            finally
            {
                _requestGate.Release();
            }
        }

        /// <summary>
        /// Perform one immediate query using the currently detected protocol.
        /// </summary>
        public async Task<TonnageMonitorReading> ReadOnceAsync()
        {
            ThrowIfDisposed();

            // Checked before waiting on the gate, so a call made during detection fails at once
            // instead of queueing.
            if (_protocol == null || !_protocol.IsDetected)
                throw new InvalidOperationException("The tonnage-monitor protocol has not been detected.");

            await _requestGate.WaitAsync();

            try
            {
                var reading = await _protocol.ReadPeakAsync();
                // The cache and the ReadingReceived event are both updated while the gate is held,
                // so handlers run synchronously inside the exclusive section.
                LastReading = reading;
                RaiseReading(reading);
                return reading;
            }
            finally
            {
                _requestGate.Release();
            }
        }

        public async Task<TonnageSignatureInfo> CaptureSignatureAsync()
        {
            ThrowIfDisposed();

            if (!IsConnected)
                throw new InvalidOperationException("The tonnage monitor is not connected.");

            if (_protocol == null || !_protocol.IsDetected)
                throw new InvalidOperationException("The tonnage-monitor protocol has not been detected.");

            // Recorded before StopPolling clears it, so the finally block knows whether to restart
            // polling.
            var restartPolling = IsPolling;

            // Continuous peak polling and a 3,026-byte signature request must not
            // consume replies from the same serial stream at the same time.
            StopPolling();

            RaiseStatus("Requesting tonnage signature...");

            // Waits for any poll read still in flight to release the gate.
            await _requestGate.WaitAsync();

            try
            {
                var signature = await _protocol.ReadSignatureAsync();

                if (signature == null || !signature.HasData())
                    throw new InvalidOperationException("The monitor returned no usable signature data.");

                LastSignature = signature;

                RaiseStatus("Tonnage signature received.");

                return signature;
            }
            catch
            {
                RaiseStatus("Tonnage signature request failed.");
                throw;
            }
            finally
            {
                _requestGate.Release();

                // Runs after failures too. Polling restarts only if it was on before and the
                // session is still connected, detected and not disposed.
                if (restartPolling && IsConnected && _protocol != null && _protocol.IsDetected && !_disposed)
                    StartPolling();
            }
        }

        public async Task<TonnageMonitorPptInfo> ReadPptAsync()
        {
            ThrowIfDisposed();

            if (!IsConnected)
                throw new InvalidOperationException("The tonnage monitor is not connected.");

            var pptProtocol = _protocol as ITonnageMonitorPptProtocol;

            if (pptProtocol == null)
                throw new NotSupportedException("The connected tonnage monitor does not support PPT configuration.");

            await _requestGate.WaitAsync();

            try
            {
                RaiseStatus("Reading PPT values...");
                var info = await pptProtocol.ReadPptAsync();
                RaiseStatus("PPT values received.");
                return info;
            }
            catch
            {
                RaiseStatus("Unable to read PPT values.");
                throw;
            }
            finally
            {
                _requestGate.Release();
            }
        }

        public async Task<TonnageMonitorPptInfo> WritePptAsync(
            double ch1,
            double ch2,
            double ch3,
            double ch4)
        {
            ThrowIfDisposed();

            if (!IsConnected)
                throw new InvalidOperationException("The tonnage monitor is not connected.");

            var pptProtocol = _protocol as ITonnageMonitorPptProtocol;

            if (pptProtocol == null)
                throw new NotSupportedException("The connected tonnage monitor does not support PPT configuration.");

            if (LastReading == null || LastReading.CalibrationMode != 2)
                throw new NotSupportedException("The connected tonnage monitor is not configured for PPT calibration.");

            await _requestGate.WaitAsync();

            try
            {
                RaiseStatus("Updating PPT values...");

                await pptProtocol.WritePptAsync(ch1, ch2, ch3, ch4);

                // The read-back happens while the same gate is held, so no poll read can come
                // between the write and the verification.
                var verified = await pptProtocol.ReadPptAsync();

                // Confirm the monitor accepted the requested values before reporting
                // success. This avoids relying only on the acknowledgment CRC.
                VerifyPptValue(verified.Channels[1], ch1, 1);
                VerifyPptValue(verified.Channels[2], ch2, 2);
                VerifyPptValue(verified.Channels[3], ch3, 3);
                VerifyPptValue(verified.Channels[4], ch4, 4);

                RaiseStatus("PPT values updated.");
                return verified;
            }
            catch
            {
                RaiseStatus("Unable to update PPT values.");
                throw;
            }
            finally
            {
                _requestGate.Release();
            }
        }

        /// <summary>
        /// Rounds the request to one decimal with the same half-away rule used for the raw
        /// conversion. For example, requesting 12.34 expects 12.3, and any read-back that differs
        /// by more than 0.0001 fails.
        /// </summary>
        private static void VerifyPptValue(double actual, double requested, int channel)
        {
            var roundedRequest = Math.Round(requested, 1, MidpointRounding.AwayFromZero);

            if (Math.Abs(actual - roundedRequest) > 0.0001)
            {
                throw new InvalidOperationException(
                    "PPT verification failed for CH" + channel
                    + ". Requested " + roundedRequest.ToString("0.0")
                    + ", but the monitor returned " + actual.ToString("0.0") + ".");
            }
        }

        public async Task WriteSimulatedPeaksAsync(
            double ch0,
            double ch1,
            double ch2,
            double ch3,
            double ch4)
        {
            ThrowIfDisposed();

            if (!IsConnected)
                throw new InvalidOperationException("The tonnage monitor is not connected.");

            var simulationProtocol = _protocol as ITonnageMonitorSimulationProtocol;

            if (simulationProtocol == null)
                throw new NotSupportedException("The connected tonnage-monitor protocol does not support simulated peak writes.");

            await _requestGate.WaitAsync();

            try
            {
                RaiseStatus("Sending simulated peak values...");
                await simulationProtocol.WriteSimulatedPeaksAsync(ch0, ch1, ch2, ch3, ch4);
                RaiseStatus("Simulated peak values sent.");
            }
            catch
            {
                RaiseStatus("Unable to send simulated peak values.");
                throw;
            }
            finally
            {
                _requestGate.Release();
            }
        }

        /// <summary>
        /// All zeros is the clear request; for RV2 it skips the capacity lookup and sends zero
        /// words.
        /// </summary>
        public Task ClearSimulatedPeaksAsync()
        {
            return WriteSimulatedPeaksAsync(0, 0, 0, 0, 0);
        }

        /// <summary>
        /// Start repeated polling. This continues until StopPolling is called,
        /// the connection closes, or a read fails.
        /// </summary>
        public void StartPolling()
        {
            ThrowIfDisposed();

            if (!IsConnected)
                throw new InvalidOperationException("The tonnage monitor is not connected.");

            if (_protocol == null || !_protocol.IsDetected)
                throw new InvalidOperationException("The monitor protocol has not been detected.");

            // Repeated calls while polling do nothing.
            if (IsPolling)
                return;

            _pollCancellation = new CancellationTokenSource();
            var token = _pollCancellation.Token;

            // The task is stored but not awaited; read errors are handled inside the loop.
            _pollTask = PollLoopAsync(token);
            RaiseStatus("Tonnage monitor polling started.");
        }

        /// <summary>
        /// Stop polling without disconnecting the serial/Bluetooth link.
        /// </summary>
        public void StopPolling()
        {
            // The field is swapped to null before cancelling, so IsPolling turns false at once and
            // a second call finds nothing to cancel.
            var cancellation = _pollCancellation;
            _pollCancellation = null;

            if (cancellation != null)
            {
                try
                {
                    cancellation.Cancel();
                }
                catch
                {
                    // Already cancelled or disposed.
                }

                cancellation.Dispose();
            }

            // This can clear the flag while a read is still running; the loop's own finally sets
            // it false again when that read ends.
            _pollRequestInProgress = false;
        }

        private async Task PollLoopAsync(CancellationToken token)
        {
            try
            {
                // Also stops when the link drops, since IsConnected is checked on every pass.
                while (!token.IsCancellationRequested && IsConnected)
                {
                    if (!_pollRequestInProgress)
                    {
                        _pollRequestInProgress = true;

                        try
                        {
                            // Goes through the gate, so a poll read waits behind any signature,
                            // PPT or simulation request.
                            await ReadOnceAsync();
                        }
                        catch (TimeoutException exception)
                        {
                            // Any read failure stops polling and is reported through the Error
                            // event instead of being thrown, because nobody awaits this task.
                            RaiseError("The tonnage monitor did not respond.", exception);
                            StopPolling();
                            break;
                        }
                        catch (Exception exception)
                        {
                            RaiseError("Unable to read the tonnage monitor.", exception);
                            StopPolling();
                            break;
                        }
                        finally
                        {
                            _pollRequestInProgress = false;
                        }
                    }

                    // Passing the token makes a stop interrupt the wait; the resulting
                    // TaskCanceledException is caught below.
                    await Task.Delay(PollIntervalMilliseconds, token);
                }
            }
            catch (TaskCanceledException)
            {
                // Normal when the operator presses Stop.
            }
            finally
            {
                _pollRequestInProgress = false;
            }
        }

        private void Client_DataReceived(object sender, ClassicDataReceivedEventArgs e)
        {
            var handler = RawDataReceived;

            if (handler != null)
                handler(this, e);
        }

        public async Task DisconnectAsync()
        {
            // Returns silently after disposal rather than throwing.
            if (_disposed)
                return;

            StopPolling();
            _protocol = null;
            LastReading = null;
            LastSignature = null;

            await _client.DisconnectAsync();

            ConnectedServiceId = string.Empty;
            ConnectedDeviceName = string.Empty;
        }

        private void Client_ConnectionStateChanged(
            object sender,
            ClassicConnectionStateEventArgs e)
        {
            // State is cleared before subscribers are notified, so handlers already see no
            // protocol and no cached readings.
            if (e.State == ClassicConnectionState.Disconnected)
            {
                StopPolling();
                _protocol = null;
                LastReading = null;
                LastSignature = null;
                ConnectedServiceId = string.Empty;
                ConnectedDeviceName = string.Empty;
            }

            var handler = ConnectionStateChanged;

            if (handler != null)
                handler(this, e);
        }

        private void Client_Error(object sender, ClassicErrorEventArgs e)
        {
            var handler = Error;

            if (handler != null)
                handler(this, e);
        }

        private void RaiseReading(TonnageMonitorReading reading)
        {
            var handler = ReadingReceived;

            if (handler != null)
                handler(this, new TonnageReadingEventArgs(reading));
        }

        private void RaiseStatus(string message)
        {
            var handler = StatusChanged;

            if (handler != null)
                handler(this, new TonnageMonitorStatusEventArgs(message));
        }

        private void RaiseError(string message, Exception exception)
        {
            var handler = Error;

            if (handler != null)
                handler(this, new ClassicErrorEventArgs(message, exception));
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(typeof(TonnageMonitorService).FullName);
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // Stops polling before the client and gate are disposed.
            StopPolling();

            _client.ConnectionStateChanged -= Client_ConnectionStateChanged;
            _client.DataReceived -= Client_DataReceived;
            _client.Error -= Client_Error;
            _client.Dispose();
            _requestGate.Dispose();

            _disposed = true;
        }
    }

    public sealed class TonnageReadingEventArgs : EventArgs
    {
        public TonnageReadingEventArgs(TonnageMonitorReading reading)
        {
            Reading = reading;
        }

        public TonnageMonitorReading Reading { get; private set; }
    }

    public sealed class TonnageMonitorStatusEventArgs : EventArgs
    {
        public TonnageMonitorStatusEventArgs(string message)
        {
            // A null message is stored as empty, so subscribers never receive null.
            Message = message ?? string.Empty;
        }

        public string Message { get; private set; }
    }
}
