/*
 * Keeps one BlePeripheralClient per Bluetooth address, relays each client's events upward with the
 * orchestrator as sender, and restores links that drop. _clients holds the live client objects.
 * _desiredConnections records the addresses the user wants kept connected. _reconnectInProgress
 * ensures that only one reconnect attempt runs per address. A ConnectionLost event from a desired
 * client starts a background retry loop, while ReconnectDisconnectedAutoCellsAsync makes a single
 * on-demand pass. Demo commands go to each connected client in turn and return a result per device
 * instead of stopping at the first failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ForceView.Models;

namespace ForceView.Bluetooth
{
    public sealed class BleOrchestrator : IDisposable
    {
        /// <summary>
        /// An entry exists from just before the first connect until RemoveClientAsync runs, so a
        /// client may be present but disconnected while it waits to be reconnected.
        /// </summary>
        private readonly Dictionary<ulong, BlePeripheralClient> _clients =
            new Dictionary<ulong, BlePeripheralClient>();
        /// <summary>
        /// An address is added only after ConnectAsync succeeds and is removed by DisconnectAsync
        /// or DisconnectAllAsync; auto-reconnect acts only on addresses in this set.
        /// </summary>
        private readonly HashSet<ulong> _desiredConnections = new HashSet<ulong>();
        /// <summary>
        /// An address is marked here while an AutoReconnectAsync loop or a manual reconnect pass is
        /// handling it, and every path that adds it removes it in a finally block.
        /// </summary>
        private readonly HashSet<ulong> _reconnectInProgress = new HashSet<ulong>();
        private readonly object _reconnectSync = new object();
        /// <summary>
        /// With delays of 1500, 3000 and 3000 ms, the background loop gives up after about 7.5
        /// seconds of waiting plus the connect time.
        /// </summary>
        private const int AutoReconnectAttempts = 3;
        private bool _disposed;

        public event EventHandler<BleForceChangedEventArgs> ForceChanged;
        public event EventHandler<BleConfigReceivedEventArgs> ConfigReceived;
        public event EventHandler<BleConnectionStateEventArgs> ConnectionStateChanged;
        public event EventHandler<BleErrorEventArgs> Error;

        /// <summary>
        /// Clients that are still stored but have dropped their link are not counted.
        /// </summary>
        public int ConnectedCount =>
            _clients.Values.Count(client => client.IsConnected);

        /// <summary>
        /// Also true when a desired address has no stored client at all; false when nothing is
        /// desired.
        /// </summary>
        public bool HasDisconnectedDesiredAutoCells
        {
            get
            {
                lock (_reconnectSync)
                {
                    foreach (ulong address in _desiredConnections)
                    {
                        if (!_clients.TryGetValue(address, out BlePeripheralClient client) ||
                            client == null ||
                            !client.IsConnected)
                            return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Materialised into an array so callers get a snapshot that later dictionary changes
        /// cannot affect.
        /// </summary>
        public IEnumerable<ulong> ConnectedAddresses =>
            _clients
                .Where(pair => pair.Value.IsConnected)
                .Select(pair => pair.Key)
                .ToArray();

        public bool IsConnected(ulong bluetoothAddress)
        {
            return _clients.TryGetValue(bluetoothAddress, out BlePeripheralClient client) &&
                   client.IsConnected;
        }

        public BlePeripheralClient GetClient(ulong bluetoothAddress)
        {
            // TryGetValue leaves client null for an unknown address, so callers must handle null.
            _clients.TryGetValue(bluetoothAddress, out BlePeripheralClient client);
            return client;
        }

        /// <summary>
        /// Duplicates by address collapse to the first item and null items are dropped. Devices are
        /// connected one at a time. If one fails, its exception propagates, later devices are not
        /// attempted, and earlier ones stay connected.
        /// </summary>
        public async Task ConnectSelectedAsync(IEnumerable<AutoCellScanItem> selectedDevices)
        {
            ThrowIfDisposed();

            if (selectedDevices == null)
                throw new ArgumentNullException(nameof(selectedDevices));

            var devices = selectedDevices
                .Where(item => item != null)
                .GroupBy(item => item.BluetoothAddress)
                .Select(group => group.First())
                .ToList();

            if (devices.Count == 0)
                throw new InvalidOperationException("No AutoCells were selected.");

            // The limit covers desired addresses plus the new selection, so a desired cell that
            // has dropped still holds its slot. For example, 3 desired plus 2 new addresses gives
            // 5, which exceeds 4 and throws before any connection is attempted.
            var projectedConnections = new HashSet<ulong>();
            lock (_reconnectSync)
            {
                projectedConnections.UnionWith(_desiredConnections);
            }

            foreach (AutoCellScanItem item in devices)
            {
                projectedConnections.Add(item.BluetoothAddress);
            }

            if (projectedConnections.Count > BleConstants.MaximumActiveAutoCells)
                throw new InvalidOperationException("A maximum of four AutoCells may be connected.");

            foreach (AutoCellScanItem item in devices)
            {
                if (IsConnected(item.BluetoothAddress))
                    continue;

                await ConnectOneAsync(item);
            }
        }

        /// <summary>
        /// A stored client that is disconnected is removed and replaced by a fresh one rather than
        /// reused.
        /// </summary>
        public async Task ConnectOneAsync(AutoCellScanItem item)
        {
            ThrowIfDisposed();

            if (item == null)
                throw new ArgumentNullException(nameof(item));

            if (_clients.TryGetValue(item.BluetoothAddress, out BlePeripheralClient existingClient))
            {
                if (existingClient.IsConnected)
                    return;

                await RemoveClientAsync(item.BluetoothAddress);
            }

            // This second check counts only live connections, unlike the projected-set check in
            // ConnectSelectedAsync.
            if (ConnectedCount >= BleConstants.MaximumActiveAutoCells)
                throw new InvalidOperationException("A maximum of four AutoCells may be connected.");

            var client = new BlePeripheralClient(
                item.BluetoothAddress,
                item.Name);

            // Subscribing and storing happen before ConnectAsync so that state events raised
            // during the connect are relayed.
            Subscribe(client);
            _clients[item.BluetoothAddress] = client;

            try
            {
                await client.ConnectAsync();

                // Recording the address only on success means a failed first connect never
                // triggers auto-reconnect.
                lock (_reconnectSync)
                {
                    _desiredConnections.Add(item.BluetoothAddress);
                }
            }
            catch (Exception)
            {
                // Removal unsubscribes, disconnects and disposes the half-created client, and the
                // original exception is rethrown to the caller.
                await RemoveClientAsync(item.BluetoothAddress);
                throw;
            }
        }

        public async Task DisconnectAsync(ulong bluetoothAddress)
        {
            ThrowIfDisposed();

            // The address leaves the desired set before the disconnect, so the resulting state
            // change cannot schedule a reconnect. An unknown address is a no-op.
            lock (_reconnectSync)
            {
                _desiredConnections.Remove(bluetoothAddress);
            }

            await RemoveClientAsync(bluetoothAddress);
        }

        public async Task DisconnectAllAsync()
        {
            // Returns quietly instead of throwing, so shutdown paths can call it repeatedly.
            if (_disposed)
                return;

            lock (_reconnectSync)
            {
                _desiredConnections.Clear();
            }

            // The keys are copied first because RemoveClientAsync mutates the dictionary inside
            // the loop.
            var addresses = _clients.Keys.ToArray();

            foreach (ulong address in addresses)
            {
                await RemoveClientAsync(address);
            }
        }

        private async Task RemoveClientAsync(ulong bluetoothAddress)
        {
            if (!_clients.TryGetValue(bluetoothAddress, out BlePeripheralClient client))
                return;

            // Once the entry is removed, a running AutoReconnectAsync or manual pass finds no
            // client and stops.
            _clients.Remove(bluetoothAddress);
            Unsubscribe(client);

            try
            {
                // Unsubscribe before disconnecting so the ConnectionLost
                // event cannot trigger a reconnect for an explicitly removed
                // AutoCell.
                await client.DisconnectAsync();
            }
            catch
            {
                // Disconnect is best-effort during shutdown or reconnection.
            }

            // Disposal still runs when the disconnect threw.
            client.Dispose();
        }

        /// <summary>
        /// Every handler added here must be removed in Unsubscribe, or a removed client could keep
        /// raising events through the orchestrator.
        /// </summary>
        private void Subscribe(BlePeripheralClient client)
        {
            client.ForceChanged += Client_ForceChanged;
            client.ConfigReceived += Client_ConfigReceived;
            client.ConnectionStateChanged +=
                Client_ConnectionStateChanged;
            client.Error += Client_Error;
        }

        private void Unsubscribe(BlePeripheralClient client)
        {
            client.ForceChanged -= Client_ForceChanged;
            client.ConfigReceived -= Client_ConfigReceived;
            client.ConnectionStateChanged -=
                Client_ConnectionStateChanged;
            client.Error -= Client_Error;
        }

        private void Client_ForceChanged(
            object sender,
            BleForceChangedEventArgs e)
        {
            // The orchestrator becomes the sender, so listeners must identify the device from the
            // event arguments.
            ForceChanged?.Invoke(this, e);
        }
 
        private void Client_ConfigReceived(
            object sender,
            BleConfigReceivedEventArgs e)
        {
            ConfigReceived?.Invoke(this, e);
        }

        private void Client_ConnectionStateChanged(
            object sender,
            BleConnectionStateEventArgs e)
        {
            // The state change is relayed before the reconnect decision, so listeners see
            // ConnectionLost even when a retry follows.
            ConnectionStateChanged?.Invoke(this, e);

            if (e.State != BleConnectionState.ConnectionLost)
                return;

            bool shouldReconnect;
            
            // The check and the marking share one lock, so two ConnectionLost events for the same
            // address start only one loop.
            lock (_reconnectSync)
            {
                shouldReconnect = _desiredConnections.Contains(e.BluetoothAddress) &&
                                  !_reconnectInProgress.Contains(e.BluetoothAddress);

                if (shouldReconnect)
                    _reconnectInProgress.Add(e.BluetoothAddress);
            }

            if (shouldReconnect)
            {
                // Fire-and-forget: AutoReconnectAsync swallows connect errors itself, and its
                // finally block clears the in-progress mark.
                _ = AutoReconnectAsync(e.BluetoothAddress);
            }
        }

        /// <summary>
        /// Before each attempt the loop waits, then stops if the orchestrator was disposed, the
        /// address is no longer desired, the client was removed, or the device is already
        /// connected. If all attempts fail, the client stays stored but disconnected and still
        /// desired, so ReconnectDisconnectedAutoCellsAsync can try it later.
        /// </summary>
        private async Task AutoReconnectAsync(ulong bluetoothAddress)
        {
            try
            {
                // Give Windows time to finish tearing down the GATT
                // connection.
                for (int attempt = 1; attempt <= AutoReconnectAttempts; attempt++)
                {
                    // Attempt 1 waits 1500 ms, and attempts 2 and 3 wait 3000 ms each.
                    await Task.Delay(attempt == 1 ? 1500 : 3000);

                    if (_disposed)
                        return;

                    bool stillDesired;
                    lock (_reconnectSync)
                    {
                        stillDesired = _desiredConnections.Contains(bluetoothAddress);
                    }

                    if (!stillDesired)
                        return;

                    if (!_clients.TryGetValue(bluetoothAddress, out BlePeripheralClient client) ||
                        client == null)
                        return;

                    if (client.IsConnected)
                        return;

                    try
                    {
                        await client.ConnectAsync();

                        // Connect can complete without the device remaining
                        // in the connected state.
                        if (client.IsConnected)
                            return;
                    }
                    catch
                    {
                        // Try again after the progressive delay.
                    }

                    // The client is looked up again on the next attempt, because it may have been
                    // removed or replaced in the meantime.
                    client = null;
                }
            }
            finally
            {
                // This runs on every exit path, including the early returns, so a later loss or a
                // manual pass can handle the address again.
                lock (_reconnectSync)
                {
                    _reconnectInProgress.Remove(bluetoothAddress);
                }
            }
        }

        private void Client_Error(
            object sender,
            BleErrorEventArgs e)
        {
            Error?.Invoke(this, e);
        }

        /// <summary>
        /// Addresses are selected and marked under one lock, so a ConnectionLost arriving during
        /// the pass does not start a competing loop. Returns how many selected cells end the pass
        /// connected, counting ones that came back on their own; connect failures are swallowed.
        /// </summary>
        public async Task<int> ReconnectDisconnectedAutoCellsAsync()
        {
            ThrowIfDisposed();

            List<ulong> addresses;
            lock (_reconnectSync)
            {
                addresses = _desiredConnections
                    .Where(
                        address =>
                            _clients.TryGetValue(address, out BlePeripheralClient client) &&
                            client != null &&
                            !client.IsConnected &&
                            !_reconnectInProgress.Contains(address))
                    .ToList();

                foreach (ulong address in addresses)
                {
                    _reconnectInProgress.Add(address);
                }
            }

            int reconnectedCount = 0;

            foreach (ulong address in addresses)
            {
                try
                {
                    bool stillDesired;
                    // Checked again because earlier awaits in this loop let DisconnectAsync run
                    // for this address.
                    lock (_reconnectSync)
                    {
                        stillDesired = _desiredConnections.Contains(address);
                    }

                    if (!stillDesired)
                        continue;

                    if (!_clients.TryGetValue(address, out BlePeripheralClient client) || client == null)
                        continue;

                    if (client.IsConnected)
                    {
                        // A cell that reconnected by itself since selection still counts toward
                        // the result.
                        reconnectedCount++;
                        continue;
                    }

                    try
                    {
                        await client.ConnectAsync();

                        if (client.IsConnected)
                            reconnectedCount++;
                    }
                    catch
                    {
                        // A later resume or manual reconnect attempt may succeed.
                    }

                    client = null;
                }
                finally
                {
                    lock (_reconnectSync)
                    {
                        _reconnectInProgress.Remove(address);
                    }
                }
            }

            return reconnectedCount;
        }

        /// <summary>
        /// True while any background loop or manual pass is running.
        /// </summary>
        public bool HasReconnectInProgress
        {
            get
            {
                lock (_reconnectSync)
                {
                    return _reconnectInProgress.Count > 0;
                }
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the address is unknown or its client is
        /// disconnected; otherwise returns the configuration that the client's write returns.
        /// </summary>
        public async Task<AutoCellConfig> WriteDeviceNameAsync(
            ulong bluetoothAddress,
            string deviceName)
        {
            ThrowIfDisposed();

            if (!_clients.TryGetValue(bluetoothAddress, out BlePeripheralClient client) ||
                !client.IsConnected)
            {
                throw new InvalidOperationException(
                    "The selected AutoCell is not connected.");
            }

            return await client.WriteDeviceNameAsync(deviceName);
        }

        public async Task<AutoCellConfig> WriteConfigAsync(
            ulong bluetoothAddress,
            AutoCellConfig requestedConfig)
        {
            ThrowIfDisposed();

            if (!_clients.TryGetValue(bluetoothAddress, out BlePeripheralClient client) ||
                !client.IsConnected)
            {
                throw new InvalidOperationException(
                    "The selected AutoCell is not connected.");
            }

            return await client.WriteConfigAsync(requestedConfig);
        }

        /// <summary>
        /// The range is 0 to 100 inclusive and is checked before any device is contacted; every
        /// connected cell gets the same value.
        /// </summary>
        public async Task<IList<BleDemoCommandResult>> SendSimulationPercentageToAllAsync(decimal percentage)
        {
            ThrowIfDisposed();

            if (percentage < 0m || percentage > 100m)
                throw new ArgumentOutOfRangeException(nameof(percentage), "Simulation percentage must be between 0 and 100.");

            return await ExecuteDemoCommandForAllAsync(client => client.WriteSimulationPercentageAsync(percentage));
        }

        public async Task<IList<BleDemoCommandResult>> SendSimulationPercentagesToAllAsync(
            IList<decimal> percentages)
        {
            ThrowIfDisposed();

            if (percentages == null)
                throw new ArgumentNullException(nameof(percentages));

            // Every value is checked before sending, so one bad value stops the command from
            // reaching any device.
            for (int index = 0; index < percentages.Count; index++)
            {
                decimal value = percentages[index];
                if (value < 0m || value > 100m)
                    throw new ArgumentOutOfRangeException(
                        nameof(percentages),
                        "Every simulation percentage must be between 0 and 100.");
            }

            // Ordering by address fixes the mapping: percentages[i] goes to the i-th smallest
            // address. For example, with addresses 0x20 and 0x10 and values [25, 75], 0x10 gets 25
            // and 0x20 gets 75.
            BlePeripheralClient[] clients = _clients.Values
                .Where(client => client.IsConnected)
                .OrderBy(client => client.BluetoothAddress)
                .ToArray();

            if (clients.Length == 0)
                throw new InvalidOperationException("No AutoCells are connected.");

            // Extra values beyond the number of connected cells are ignored; too few values
            // throws.
            if (percentages.Count < clients.Length)
                throw new ArgumentException(
                    "A simulation percentage was not supplied for every connected AutoCell.",
                    nameof(percentages));

            List<BleDemoCommandResult> results =
                new List<BleDemoCommandResult>();

            for (int index = 0; index < clients.Length; index++)
            {
                BlePeripheralClient client = clients[index];
                decimal percentage = percentages[index];
                string deviceName = GetDemoResultDeviceName(client);

                try
                {
                    // Checked again because an earlier await in this loop may have let this client
                    // drop.
                    if (!client.IsConnected)
                        throw new InvalidOperationException("The AutoCell disconnected before the command could be sent.");

                    await client.WriteSimulationPercentageAsync(percentage);
                    results.Add(new BleDemoCommandResult(
                        client.BluetoothAddress, deviceName, true, null, percentage));
                }
                catch (Exception ex)
                {
                    // The failure is recorded with its message instead of thrown, so the remaining
                    // devices still receive their commands.
                    string message = string.IsNullOrWhiteSpace(ex.Message)
                        ? "The command could not be sent." : ex.Message;
                    results.Add(new BleDemoCommandResult(
                        client.BluetoothAddress, deviceName, false, message, percentage));
                }
            }

            return results;
        }

        public async Task<IList<BleDemoCommandResult>> ClearSimulationOnAllAsync()
        {
            ThrowIfDisposed();

            return await ExecuteDemoCommandForAllAsync(client => client.ClearSimulationAsync());
        }

        /// <summary>
        /// Takes a snapshot of the connected clients in dictionary order and runs the command on
        /// each one in sequence. It throws only for a null command or when no cell is connected;
        /// per-device failures become results.
        /// </summary>
        private async Task<IList<BleDemoCommandResult>> ExecuteDemoCommandForAllAsync(
            Func<BlePeripheralClient, Task> command)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            BlePeripheralClient[] clients = _clients.Values.Where(client => client.IsConnected).ToArray();
            if (clients.Length == 0)
                throw new InvalidOperationException("No AutoCells are connected.");

            List<BleDemoCommandResult> results = new List<BleDemoCommandResult>();

            foreach (BlePeripheralClient client in clients)
            {
                string deviceName = GetDemoResultDeviceName(client);

                try
                {
                    if (!client.IsConnected)
                        throw new InvalidOperationException("The AutoCell disconnected before the command could be sent.");

                    await command(client);

                    results.Add(new BleDemoCommandResult(client.BluetoothAddress, deviceName, true, null));
                }
                catch (Exception ex)
                {
                    string message = string.IsNullOrWhiteSpace(ex.Message)
                        ? "The command could not be sent."
                        : ex.Message;

                    results.Add(new BleDemoCommandResult(client.BluetoothAddress, deviceName, false, message));
                }
            }

            return results;
        }

        /// <summary>
        /// Prefers the device's own name. Otherwise it formats the address as 12 uppercase hex
        /// digits, for example 0x1A2B3C4D5E6F becomes "AutoCell 1A2B3C4D5E6F".
        /// </summary>
        private static string GetDemoResultDeviceName(BlePeripheralClient client)
        {
            if (client != null && !string.IsNullOrWhiteSpace(client.DeviceName))
                return client.DeviceName;

            if (client == null)
                return "Unknown AutoCell";

            return "AutoCell " + client.BluetoothAddress.ToString("X12");
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(typeof(BleOrchestrator).FullName);
        }

        /// <summary>
        /// Blocks on DisconnectAllAsync and ignores its errors. _disposed is set only afterwards,
        /// because DisconnectAllAsync returns at once when the flag is already set. Background
        /// reconnect loops stop at their next disposed check, and a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            try
            {
                DisconnectAllAsync().GetAwaiter().GetResult();
            }
            catch
            {
                // Ignore disconnect failures during disposal.
            }

            _disposed = true;
        }
    }
}
