/*
 * Wraps one Windows Bluetooth LE peripheral, found by its address, that reports force readings and
 * holds a small configuration. ConnectAsync opens the device, discovers the force service and its
 * characteristics, turns on force notifications and reads the configuration, then reports
 * Connected. Each notification is decoded into tons and raised through ForceChanged. Configuration
 * reads, configuration writes and demo commands run one at a time under a single semaphore, and
 * each write ends with a fresh read that is raised through ConfigReceived. Every state change
 * passes through SetState, while device status events move the state between Connected,
 * ConnectionLost and Disconnected.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using ForceView.Models;

namespace ForceView.Bluetooth
{
    /// <summary>
    /// Holds at most one open device at a time. ReleaseDeviceAsync clears the device, the service
    /// and the force characteristic, so the configuration methods test _forceService or IsConnected
    /// before touching the other characteristic fields.
    /// </summary>
    public sealed class BlePeripheralClient : IDisposable
    {
        /// <summary>
        /// Set by ConnectAsync, then disposed and set to null by ReleaseDeviceAsync; DeviceName
        /// also reads its Name.
        /// </summary>
        private BluetoothLEDevice _device;
        private GattDeviceService _forceService;
        /// <summary>
        /// The only characteristic with a handler attached; its notifications feed LastForceTons
        /// and ForceChanged.
        /// </summary>
        private GattCharacteristic _forceCharacteristic;
        private GattCharacteristic _capacityCharacteristic;
        private GattCharacteristic _decimalPointCharacteristic;
        private GattCharacteristic _deviceNameCharacteristic;
        private GattCharacteristic _modeCharacteristic;
        private GattCharacteristic _unitsCharacteristic;
        /// <summary>
        /// Optional: null when the service lacks this characteristic, which SupportsDemoCommands
        /// and WriteDemoCommandAsync both test.
        /// </summary>
        private GattCharacteristic _demoCommandCharacteristic;
        private GattCharacteristic _serialNumberCharacteristic;
        /// <summary>
        /// Optional like the demo command; a missing or unreadable firmware version leaves
        /// FirmwareVersion empty and does not stop a connect.
        /// </summary>
        private GattCharacteristic _firmwareVersionCharacteristic;
        /// <summary>
        /// One-slot lock that keeps GATT reads and writes for configuration and demo commands from
        /// interleaving. SemaphoreSlim is not reentrant, so code that already holds it calls
        /// ReadConfigCoreAsync rather than ReadConfigAsync, which would wait on itself forever.
        /// </summary>
        private readonly SemaphoreSlim _configOperationLock = new SemaphoreSlim(1, 1);
        private bool _disposed;
        /// <summary>
        /// True only while ReleaseDeviceAsync runs; it makes nested release calls return at once
        /// and makes Device_ConnectionStatusChanged ignore the status events that the teardown
        /// itself causes.
        /// </summary>
        private bool _disconnecting;

        public BlePeripheralClient(ulong bluetoothAddress, string advertisedName)
        {
            BluetoothAddress = bluetoothAddress;
            // Null becomes empty, so the last fallback in DeviceName never returns null.
            AdvertisedName = advertisedName ?? string.Empty;
            State = BleConnectionState.Disconnected;
        }

        public event EventHandler<BleForceChangedEventArgs> ForceChanged;
        public event EventHandler<BleConfigReceivedEventArgs> ConfigReceived;
        public event EventHandler<BleConnectionStateEventArgs> ConnectionStateChanged;
        public event EventHandler<BleErrorEventArgs> Error;

        public ulong BluetoothAddress { get; private set; }
        public string AdvertisedName { get; private set; }
        /// <summary>
        /// Picks the first name that is not blank: the name read from the device's configuration,
        /// then the name Windows reports, then the advertised name. A configuration name of only
        /// spaces falls through to the next source.
        /// </summary>
        public string DeviceName
        {
            get
            {
                if (Config != null && !string.IsNullOrWhiteSpace(Config.DeviceName))
                {
                    return Config.DeviceName;
                }

                if (_device != null && !string.IsNullOrWhiteSpace(_device.Name))
                {
                    return _device.Name;
                }

                return AdvertisedName;
            }
        }
        public BleConnectionState State { get; private set; }
        public AutoCellConfig Config { get; private set; }
        /// <summary>
        /// NaN until the first notification arrives, and again after the link drops.
        /// </summary>
        public float LastForceTons { get; private set; } = float.NaN;
        public bool IsConnected => State == BleConnectionState.Connected;
        public bool SupportsDemoCommands => IsConnected && _demoCommandCharacteristic != null;

        /// <summary>
        /// A call made while the state is Connecting or Connected returns at once without waiting
        /// for that connect to finish. On any failure the partly opened device is released, the
        /// state goes back to Disconnected, Error is raised and the exception is rethrown to the
        /// caller.
        /// </summary>
        public async Task ConnectAsync()
        {
            ThrowIfDisposed();

            if (State == BleConnectionState.Connected || State == BleConnectionState.Connecting)
            {
                return;
            }

            // The state changes before the first await, so a second call made during the connect
            // sees Connecting and returns.
            SetState(BleConnectionState.Connecting);

            try
            {
                // Drops any device left over from an earlier session. No Disconnected event is
                // raised, because the state is already Connecting.
                await ReleaseDeviceAsync(notifyDisconnected: false);

                // Windows returns null here when it cannot open the address; that case is turned
                // into an exception so the catch block can clean up.
                _device = await BluetoothLEDevice.FromBluetoothAddressAsync(BluetoothAddress);

                if (_device == null)
                {
                    throw new InvalidOperationException("Windows could not open the Bluetooth device.");
                }

                _device.ConnectionStatusChanged += Device_ConnectionStatusChanged;

                // Uncached makes Windows query the peripheral itself rather than use its stored
                // copy of the service table.
                GattDeviceServicesResult serviceResult = await _device.GetGattServicesForUuidAsync(
                    BleConstants.ForceService,
                    BluetoothCacheMode.Uncached);

                EnsureGattSuccess(serviceResult.Status, "discover the ForceView service");

                if (serviceResult.Services.Count == 0)
                {
                    throw new InvalidOperationException("The ForceView service was not found.");
                }

                // When several services share the UUID, only the first is used.
                _forceService = serviceResult.Services[0];

                // Each required lookup throws when its characteristic is missing, so the connect
                // fails unless all seven required characteristics exist.
                _forceCharacteristic = await GetRequiredCharacteristicAsync(
                    BleConstants.ForceCharacteristic,
                    "force");

                _capacityCharacteristic = await GetRequiredCharacteristicAsync(
                    BleConstants.CapacityCharacteristic,
                    "capacity");

                _decimalPointCharacteristic = await GetRequiredCharacteristicAsync(
                    BleConstants.DecimalPointCharacteristic,
                    "decimal point");

                _deviceNameCharacteristic = await GetRequiredCharacteristicAsync(
                    BleConstants.DeviceNameCharacteristic,
                    "device name");

                _modeCharacteristic = await GetRequiredCharacteristicAsync(
                    BleConstants.ModeCharacteristic,
                    "mode");

                _unitsCharacteristic = await GetRequiredCharacteristicAsync(
                    BleConstants.UnitsCharacteristic,
                    "units");

                _serialNumberCharacteristic = await GetRequiredCharacteristicAsync(
                    BleConstants.SerialNumberCharacteristic,
                    "serial number");

                _firmwareVersionCharacteristic = await GetOptionalCharacteristicAsync(
                    BleConstants.FirmwareVersionCharacteristic);

                _demoCommandCharacteristic = await GetOptionalCharacteristicAsync(
                    BleConstants.DemoCommandCharacteristic);

                // The handler is attached before notifications are turned on, so the first
                // notification already has somewhere to go.
                _forceCharacteristic.ValueChanged += ForceCharacteristic_ValueChanged;

                // Writing Notify to the client configuration descriptor is what makes the
                // peripheral start pushing force values.
                GattCommunicationStatus notificationStatus = await _forceCharacteristic
                    .WriteClientCharacteristicConfigurationDescriptorAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.Notify);

                EnsureGattSuccess(notificationStatus, "enable force notifications");

                // The configuration is read before Connected is set, so Config already holds
                // values when ConnectionStateChanged reports Connected.
                Config = await ReadConfigAsync();

                SetState(BleConnectionState.Connected);
                // ConfigReceived is raised after the state change, so its handlers see IsConnected
                // as true.
                OnConfigReceived(Config);
            }
            catch (Exception ex)
            {
                await ReleaseDeviceAsync(notifyDisconnected: false);
                SetState(BleConnectionState.Disconnected);
                OnError("Unable to connect to the AutoCell.", ex);
                throw;
            }
        }

        /// <summary>
        /// The caller must hold _configOperationLock. The characteristics are read one after
        /// another, and any required read that fails throws; only the firmware version may fail
        /// quietly. Raw bytes are parsed with clamping, and the result replaces Config before it is
        /// returned.
        /// </summary>
        private async Task<AutoCellConfig> ReadConfigCoreAsync()
        {
            ThrowIfDisposed();

            // _forceService is null after any release, so this stops reads against a session that
            // has been torn down.
            if (_forceService == null)
            {
                throw new InvalidOperationException("The AutoCell is not connected.");
            }

            byte[] capacityBytes = await ReadCharacteristicBytesAsync(
                _capacityCharacteristic,
                "capacity");

            byte[] decimalBytes = await ReadCharacteristicBytesAsync(
                _decimalPointCharacteristic,
                "decimal point");

            byte[] nameBytes = await ReadCharacteristicBytesAsync(
                _deviceNameCharacteristic,
                "device name");

            byte[] modeBytes = await ReadCharacteristicBytesAsync(
                _modeCharacteristic,
                "mode");

            byte[] unitsBytes = await ReadCharacteristicBytesAsync(
                _unitsCharacteristic,
                "units");

            byte[] serialNumberBytes = await ReadCharacteristicBytesAsync(
                _serialNumberCharacteristic,
                "serial number");

            byte[] firmwareVersionBytes = new byte[0];

            if (_firmwareVersionCharacteristic != null)
            {
                try
                {
                    firmwareVersionBytes = await ReadCharacteristicBytesAsync(
                        _firmwareVersionCharacteristic,
                        "firmware version");
                }
                catch
                {
                    firmwareVersionBytes = new byte[0];
                }
            }

            // Out-of-range bytes are clamped instead of rejected. For example, a decimal point
            // byte of 7 becomes 3, an empty mode value becomes 0, and a units byte of 5 becomes 2
            // before the cast.
            AutoCellConfig config = new AutoCellConfig()
            {
                Capacity = ParseCapacity(capacityBytes),
                DecimalPoint = ParseByte(decimalBytes, 0, 3),
                DeviceName = ParseString(nameBytes, 20),
                Mode = ParseByte(modeBytes, 0, 1),
                Units = (AutoCellUnits)ParseByte(unitsBytes, 0, 2),
                SerialNumber = ParseString(serialNumberBytes, 20),
                FirmwareVersion = ParseString(firmwareVersionBytes, 20)
            };

            Config = config;
            return config;
        }

        /// <summary>
        /// Public entry point: it takes the lock so the read cannot overlap a write or a demo
        /// command.
        /// </summary>
        public async Task<AutoCellConfig> ReadConfigAsync()
        {
            ThrowIfDisposed();
            await _configOperationLock.WaitAsync();

            try
            {
                return await ReadConfigCoreAsync();
            }
            finally
            {
                _configOperationLock.Release();
            }
        }

        /// <summary>
        /// The name is validated inside the lock, so an invalid name throws ArgumentException only
        /// after the lock is taken, and the finally block still releases it. After the write the
        /// whole configuration is read again and raised, so callers get what the device actually
        /// stored.
        /// </summary>
        public async Task<AutoCellConfig> WriteDeviceNameAsync(string deviceName)
        {
            ThrowIfDisposed();

            if (!IsConnected || _deviceNameCharacteristic == null)
            {
                throw new InvalidOperationException("The AutoCell is not connected.");
            }

            await _configOperationLock.WaitAsync();

            try
            {
                string sanitized = ValidateDeviceName(deviceName);
                // ValidateDeviceName allows only characters up to 127, so each character becomes
                // exactly one byte.
                byte[] payload = Encoding.ASCII.GetBytes(sanitized);
                await WriteCharacteristicBytesAsync(_deviceNameCharacteristic, payload, "device name");

                AutoCellConfig config = await ReadConfigCoreAsync();
                OnConfigReceived(config);
                return config;
            }
            finally
            {
                _configOperationLock.Release();
            }
        }

        /// <summary>
        /// All inputs are validated before the lock is taken, so bad input throws without waiting
        /// for other operations. Inside the lock the request is compared with the current
        /// configuration, and only the fields that differ are written, in a fixed order. The device
        /// is then read again, and that result, not the requested object, is raised and returned.
        /// </summary>
        public async Task<AutoCellConfig> WriteConfigAsync(AutoCellConfig requestedConfig)
        {
            ThrowIfDisposed();

            if (requestedConfig == null)
            {
                throw new ArgumentNullException(nameof(requestedConfig));
            }

            if (!IsConnected ||
                _capacityCharacteristic == null ||
                _decimalPointCharacteristic == null ||
                _deviceNameCharacteristic == null ||
                _modeCharacteristic == null ||
                _unitsCharacteristic == null ||
                _serialNumberCharacteristic == null)
            {
                throw new InvalidOperationException("The AutoCell is not connected.");
            }

            string validatedName = ValidateDeviceName(requestedConfig.DeviceName);
            int validatedCapacity = ValidateCapacity(requestedConfig.Capacity);
            int validatedDecimalPoint = ValidateDecimalPoint(requestedConfig.DecimalPoint);
            int validatedMode = ValidateMode(requestedConfig.Mode);
            string validatedSerialNumber = ValidateSerialNumber(requestedConfig.SerialNumber);
            AutoCellUnits validatedUnits = ValidateUnits(requestedConfig.Units);

            await _configOperationLock.WaitAsync();

            try
            {
                // Config is normally set by ConnectAsync; it is read again here only if it is
                // null.
                AutoCellConfig currentConfig = Config ?? await ReadConfigCoreAsync();

                bool decimalChanged = currentConfig.DecimalPoint != validatedDecimalPoint;
                bool capacityChanged = currentConfig.Capacity != validatedCapacity;
                bool nameChanged = !string.Equals(
                    currentConfig.DeviceName,
                    validatedName,
                    StringComparison.Ordinal);
                bool modeChanged = currentConfig.Mode != validatedMode;
                bool unitsChanged = currentConfig.Units != validatedUnits;
                bool serialNumberChanged = !string.Equals(
                    currentConfig.SerialNumber,
                    validatedSerialNumber,
                    StringComparison.Ordinal);

                // The decimal point is written before the capacity, so the capacity text below is
                // always sent after the device has the new decimal setting.
                if (decimalChanged)
                {
                    await WriteCharacteristicBytesAsync(
                        _decimalPointCharacteristic,
                        new[] { (byte)validatedDecimalPoint },
                        "decimal point");
                }

                // The capacity text carries the decimal point's position, so a new decimal point
                // alone causes a rewrite. For example, raw 1500 with decimal point 2 is sent as
                // "15.00", while with decimal point 1 it is sent as "150.0".
                if (capacityChanged || decimalChanged)
                {
                    string capacityText = FormatCapacityForWrite(validatedCapacity, validatedDecimalPoint);
                    byte[] capacityPayload = Encoding.ASCII.GetBytes(capacityText);

                    await WriteCharacteristicBytesAsync(
                        _capacityCharacteristic,
                        capacityPayload,
                        "capacity");
                }

                if (nameChanged)
                {
                    byte[] namePayload = Encoding.ASCII.GetBytes(validatedName);

                    await WriteCharacteristicBytesAsync(
                        _deviceNameCharacteristic,
                        namePayload,
                        "device name");
                }

                if (modeChanged)
                {
                    await WriteCharacteristicBytesAsync(
                        _modeCharacteristic,
                        new[] { (byte)validatedMode },
                        "mode");
                }

                if (unitsChanged)
                {
                    await WriteCharacteristicBytesAsync(
                        _unitsCharacteristic,
                        new[] { (byte)validatedUnits },
                        "units");
                }

                if (serialNumberChanged)
                {
                    // The serial number is encoded as UTF-8, which matches the UTF-8 decoding in
                    // ParseString.
                    byte[] serialNumberPayload = Encoding.UTF8.GetBytes(validatedSerialNumber);

                    await WriteCharacteristicBytesAsync(
                        _serialNumberCharacteristic,
                        serialNumberPayload,
                        "serial number");
                }

                // The read after the writes picks up any value the device changed or rejected, so
                // the returned config reflects the device and not the request.
                AutoCellConfig refreshedConfig = await ReadConfigCoreAsync();
                OnConfigReceived(refreshedConfig);
                return refreshedConfig;
            }
            finally
            {
                _configOperationLock.Release();
            }
        }

        /// <summary>
        /// The percentage is sent as hundredths in a ushort. For example, 12.345 becomes 1234.5,
        /// which rounds away from zero to 1235; 100 becomes 10000, well inside the ushort range.
        /// </summary>
        public async Task WriteSimulationPercentageAsync(decimal percentage)
        {
            if (percentage < 0m || percentage > 100m)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(percentage),
                    "Simulation percentage must be between 0 and 100.");
            }

            ushort encodedValue = (ushort)decimal.Round(
                percentage * 100m,
                0,
                MidpointRounding.AwayFromZero);

            await WriteDemoCommandAsync(command: BleConstants.DemoCommandPercentX100, value: encodedValue);
        }
        public async Task ClearSimulationAsync()
        {
            // The clear command with value 0 ends the simulated load.
            await WriteDemoCommandAsync(BleConstants.DemoCommandClear, 0);
        }

        /// <summary>
        /// Sends a three-byte payload: the command byte, then the 16-bit value with its low byte
        /// first. For example, value 1235 (0x04D3) is sent as command, 0xD3, 0x04. The connection
        /// and the characteristic are checked before the lock and again after it, because the link
        /// can drop while the call waits for the lock.
        /// </summary>
        private async Task WriteDemoCommandAsync(byte command, ushort value)
        {
            ThrowIfDisposed();

            if (!IsConnected)
            {
                throw new InvalidOperationException("The AutoCell is not connected.");
            }

            if (_demoCommandCharacteristic == null)
            {
                throw new NotSupportedException(
                    "The AutoCell does not support press simulation. Demo firmware may not be installed.");
            }

            await _configOperationLock.WaitAsync();

            try
            {
                if (!IsConnected)
                {
                    throw new InvalidOperationException(
                        "The AutoCell disconnected before the simulation command could be sent.");
                }

                // The field is copied to a local, and that copy is both checked and written, so
                // both steps use the same reference.
                GattCharacteristic commandCharacteristic = _demoCommandCharacteristic;

                if (commandCharacteristic == null)
                {
                    throw new NotSupportedException(
                        "The AutoCell does not support press simulation. Demo firmware may not be installed.");
                }

                byte[] payload = new byte[]
                {
            command,
            (byte)(value & 0xFF),
            (byte)((value >> 8) & 0xFF)
                };

                await WriteCharacteristicBytesAsync(
                    commandCharacteristic,
                    payload,
                    "demo command");
            }
            finally
            {
                _configOperationLock.Release();
            }
        }

        /// <summary>
        /// Does nothing once the object is disposed. Otherwise it releases the device and raises
        /// Disconnected unless the state is already Disconnected.
        /// </summary>
        public async Task DisconnectAsync()
        {
            if (_disposed)
            {
                return;
            }

            await ReleaseDeviceAsync(notifyDisconnected: true);
        }

        /// <summary>
        /// Requires _forceService to be set. It throws when discovery fails or finds nothing, and
        /// it uses the first match when several characteristics share the UUID.
        /// </summary>
        private async Task<GattCharacteristic> GetRequiredCharacteristicAsync(
            Guid characteristicUuid,
            string description)
        {
            GattCharacteristicsResult result = await _forceService
                .GetCharacteristicsForUuidAsync(
                    characteristicUuid,
                    BluetoothCacheMode.Uncached);

            EnsureGattSuccess(result.Status, "discover the " + description + " characteristic");

            if (result.Characteristics.Count == 0)
            {
                throw new InvalidOperationException(
                    "The " + description + " characteristic was not found.");
            }

            return result.Characteristics[0];
        }

        /// <summary>
        /// Unlike the required lookup, a failed discovery and an empty result both return null
        /// instead of throwing.
        /// </summary>
        private async Task<GattCharacteristic> GetOptionalCharacteristicAsync(
            Guid characteristicUuid)
        {
            GattCharacteristicsResult result = await _forceService
                .GetCharacteristicsForUuidAsync(
                    characteristicUuid,
                    BluetoothCacheMode.Uncached);

            if (result.Status != GattCommunicationStatus.Success ||
                result.Characteristics.Count == 0)
            {
                return null;
            }

            return result.Characteristics[0];
        }

        /// <summary>
        /// A failed read throws through EnsureGattSuccess. A read with a null value yields an empty
        /// array, and otherwise the buffer is copied into a new array the same length as the value.
        /// </summary>
        private static async Task<byte[]> ReadCharacteristicBytesAsync(
            GattCharacteristic characteristic,
            string description)
        {
            if (characteristic == null)
            {
                throw new InvalidOperationException(
                    "The " + description + " characteristic is unavailable.");
            }

            GattReadResult result = await characteristic.ReadValueAsync(
                BluetoothCacheMode.Uncached);

            EnsureGattSuccess(result.Status, "read " + description);

            if (result.Value == null)
            {
                return new byte[0];
            }

            byte[] bytes = new byte[result.Value.Length];
            using (DataReader reader = DataReader.FromBuffer(result.Value))
            {
                reader.ReadBytes(bytes);
            }

            return bytes;
        }

        /// <summary>
        /// A null payload is sent as an empty write. When the characteristic supports both kinds of
        /// write, the one with a response is chosen, so the returned status includes the
        /// peripheral's acknowledgement rather than only the local send.
        /// </summary>
        private static async Task WriteCharacteristicBytesAsync(
            GattCharacteristic characteristic,
            byte[] bytes,
            string description)
        {
            if (characteristic == null)
            {
                throw new InvalidOperationException(
                    "The " + description + " characteristic is unavailable.");
            }

            if (bytes == null)
            {
                bytes = new byte[0];
            }

            var properties = characteristic.CharacteristicProperties;

            bool supportsWrite = (properties &
                GattCharacteristicProperties.Write) != 0;

            bool supportsWithoutResponse = (properties &
                GattCharacteristicProperties.WriteWithoutResponse) != 0;

            if (!supportsWrite && !supportsWithoutResponse)
            {
                throw new InvalidOperationException(
                    "The " + description + " characteristic is not writable.");
            }

            GattWriteOption writeOption =
                supportsWrite
                    ? GattWriteOption.WriteWithResponse
                    : GattWriteOption.WriteWithoutResponse;

            using (DataWriter writer = new DataWriter())
            {
                writer.WriteBytes(bytes);

                GattCommunicationStatus status = await characteristic.WriteValueAsync(
                    writer.DetachBuffer(),
                    writeOption);

                EnsureGattSuccess(status, "write " + description);
            }
        }

        /// <summary>
        /// Trims the name, then rejects it if it is longer than 20 bytes or holds any character
        /// above 127. An empty name is allowed. For example, "  Press 1 " becomes "Press 1".
        /// </summary>
        private static string ValidateDeviceName(string deviceName)
        {
            string sanitized = deviceName == null ? string.Empty : deviceName.Trim();
            byte[] bytes = Encoding.ASCII.GetBytes(sanitized);

            if (bytes.Length > 20)
            {
                throw new ArgumentException(
                    "The AutoCell name cannot exceed 20 ASCII characters.",
                    nameof(deviceName));
            }

            // Encoding.ASCII turns non-ASCII characters into '?' rather than failing, so this loop
            // is what actually rejects them.
            foreach (char character in sanitized)
            {
                if (character > 127)
                {
                    throw new ArgumentException(
                        "The AutoCell name may contain only standard ASCII characters.",
                        nameof(deviceName));
                }
            }

            return sanitized;
        }

        /// <summary>
        /// Five digits at most, so that with a decimal point the text written by
        /// FormatCapacityForWrite stays within six bytes.
        /// </summary>
        private static int ValidateCapacity(int capacity)
        {
            if (capacity < 0 || capacity > 99999)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(capacity),
                    "Raw capacity must be between 0 and 99999.");
            }

            return capacity;
        }

        private static int ValidateDecimalPoint(int decimalPoint)
        {
            if (decimalPoint < 0 || decimalPoint > 3)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(decimalPoint),
                    "Decimal point must be between 0 and 3.");
            }

            return decimalPoint;
        }

        private static int ValidateMode(int mode)
        {
            if (mode < 0 || mode > 1)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(mode),
                    "Mode must be either 0 or 1.");
            }

            return mode;
        }

        /// <summary>
        /// Trims the serial number, then limits its length in characters; an empty serial number is
        /// allowed.
        /// </summary>
        private static string ValidateSerialNumber(string serialNumber)
        {
            string sanitized = serialNumber == null
                ? string.Empty
                : serialNumber.Trim();

            if (sanitized.Length > 20)
            {
                throw new ArgumentException(
                    "The AutoCell serial number cannot exceed 20 characters.",
                    nameof(serialNumber));
            }

            return sanitized;
        }

        /// <summary>
        /// Only the three named members pass, so an out-of-range integer cast to AutoCellUnits
        /// throws here rather than being written.
        /// </summary>
        private static AutoCellUnits ValidateUnits(AutoCellUnits units)
        {
            if (units != AutoCellUnits.UsTons
                && units != AutoCellUnits.MetricTons
                && units != AutoCellUnits.Kilonewtons)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(units),
                    "Units must be US tons, Metric tons, or kN.");
            }

            return units;
        }

        /// <summary>
        /// Pads with zeros until at least one digit stands before the point, then inserts the
        /// point. For example, capacity 5 with decimal point 2 becomes "5", then "05", then "005",
        /// then "0.05". Capacity 99999 with decimal point 3 becomes "99.999", which is six bytes.
        /// </summary>
        private static string FormatCapacityForWrite(int capacity, int decimalPoint)
        {
            string text = capacity.ToString(
                System.Globalization.CultureInfo.InvariantCulture);

            if (decimalPoint > 0)
            {
                while (text.Length <= decimalPoint)
                {
                    text = "0" + text;
                }

                int insertIndex = text.Length - decimalPoint;
                text = text.Insert(insertIndex, ".");
            }

            int byteCount = Encoding.ASCII.GetByteCount(text);

            if (byteCount > 6)
            {
                throw new InvalidOperationException(
                    "The formatted capacity exceeds the six-byte AutoCell capacity field.");
            }

            return text;
        }

        /// <summary>
        /// Runs in the Bluetooth callback that Windows raises, so ForceChanged handlers run there
        /// too. A value too short to decode is stored and raised as NaN.
        /// </summary>
        private void ForceCharacteristic_ValueChanged(
            GattCharacteristic sender,
            GattValueChangedEventArgs args)
        {
            float forceTons = ParseForceTons(args.CharacteristicValue);
            LastForceTons = forceTons;
            ForceChanged?.Invoke(
                this,
                new BleForceChangedEventArgs(BluetoothAddress, forceTons));
        }

        /// <summary>
        /// Ignored during release and after Dispose. A status change back to Connected restores a
        /// lost link but does not re-read Config; while connecting, ConnectAsync sets Connected
        /// once Config is read.
        /// </summary>
        private void Device_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            if (_disconnecting || _disposed)
            {
                return;
            }

            if (sender.ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                if (State == BleConnectionState.ConnectionLost)
                {
                    SetState(BleConnectionState.Connected);
                }
            }
            else
            {
                // NaN marks that no current reading exists once the link drops. Only a drop of an
                // established link counts as lost; a connect still in progress fails on its own.
                LastForceTons = float.NaN;
                // A drop while Connecting sets Disconnected here; because ConnectAsync does not
                // check the state, it can still go on to set Connected later.
                SetState(State == BleConnectionState.Connected
                    ? BleConnectionState.ConnectionLost
                    : BleConnectionState.Disconnected);
            }
        }

        /// <summary>
        /// Best-effort teardown. It first turns off notifications and swallows any error from that
        /// step, since the link may already be gone. The finally block then unhooks the handlers,
        /// disposes the service and the device, and clears their fields. Disconnected is raised
        /// only when the caller asks for it, and _disconnecting is cleared last so that later
        /// releases can run.
        /// </summary>
        private async Task ReleaseDeviceAsync(bool notifyDisconnected)
        {
            if (_disconnecting)
            {
                return;
            }

            _disconnecting = true;

            try
            {
                if (_forceCharacteristic != null)
                {
                    // The handler is removed before the await, so no force notification is handled
                    // once a release has begun.
                    _forceCharacteristic.ValueChanged -= ForceCharacteristic_ValueChanged;

                    await _forceCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.None);
                }
            }
            catch
            {
            }
            finally
            {
                _forceCharacteristic = null;

                if (_device != null)
                {
                    _device.ConnectionStatusChanged -= Device_ConnectionStatusChanged;
                }

                _forceService?.Dispose();
                _forceService = null;

                _device?.Dispose();
                _device = null;

                if (notifyDisconnected)
                {
                    SetState(BleConnectionState.Disconnected);
                }

                _disconnecting = false;
            }
        }

        /// <summary>
        /// Repeating the current state raises no event, so listeners see each change only once.
        /// </summary>
        private void SetState(BleConnectionState newState)
        {
            if (State == newState)
            {
                return;
            }

            State = newState;
            ConnectionStateChanged?.Invoke(
                this,
                new BleConnectionStateEventArgs(BluetoothAddress, newState));
        }

        private void OnConfigReceived(AutoCellConfig config)
        {
            ConfigReceived?.Invoke(
                this,
                new BleConfigReceivedEventArgs(BluetoothAddress, config));
        }

        private void OnError(string message, Exception exception)
        {
            Error?.Invoke(
                this,
                new BleErrorEventArgs(BluetoothAddress, message, exception));
        }

        /// <summary>
        /// Turns any status other than Success into an exception, for example "Unable to read mode.
        /// GATT status: Unreachable".
        /// </summary>
        private static void EnsureGattSuccess(GattCommunicationStatus status, string operation)
        {
            if (status != GattCommunicationStatus.Success)
            {
                throw new InvalidOperationException(
                    "Unable to " + operation + ". GATT status: " + status);
            }
        }

        /// <summary>
        /// Reads the first two bytes as a signed 16-bit little-endian value in hundredths of a ton
        /// and ignores any bytes after them. For example, 0xE8 0x03 is 1000, or 10.00; 0x18 0xFC is
        /// -1000, or -10.00.
        /// </summary>
        private static float ParseForceTons(IBuffer value)
        {
            if (value == null || value.Length < 2)
            {
                return float.NaN;
            }

            using (DataReader reader = DataReader.FromBuffer(value))
            {
                reader.ByteOrder = ByteOrder.LittleEndian;
                short raw = reader.ReadInt16();
                return raw / 100.0f;
            }
        }

        /// <summary>
        /// Treats the value first as ASCII text and keeps only its digits, so the point is dropped:
        /// "15.00" becomes 1500, which reverses FormatCapacityForWrite. If that yields nothing
        /// usable, the first four bytes are read as a little-endian uint and capped at
        /// int.MaxValue. Fewer than four bytes give 0.
        /// </summary>
        private static int ParseCapacity(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return 0;
            }

            string ascii = Encoding.ASCII.GetString(bytes).Replace("\0", string.Empty).Trim();

            string digits = new string(ascii
                .Where(char.IsDigit)
                .ToArray());

            int digitValue;
            if (!string.IsNullOrEmpty(digits) && int.TryParse(digits, out digitValue))
            {
                return digitValue;
            }

            if (bytes.Length >= 4)
            {
                uint littleEndian = (uint)bytes[0]
                    | ((uint)bytes[1] << 8)
                    | ((uint)bytes[2] << 16)
                    | ((uint)bytes[3] << 24);

                if (littleEndian <= int.MaxValue)
                {
                    return (int)littleEndian;
                }

                return int.MaxValue;
            }

            return 0;
        }

        /// <summary>
        /// An empty value gives the minimum, and anything outside the range is clamped to the
        /// nearer bound.
        /// </summary>
        private static int ParseByte(byte[] bytes, int minimum, int maximum)
        {
            int value = bytes != null && bytes.Length > 0 ? bytes[0] : minimum;

            if (value < minimum)
            {
                return minimum;
            }

            if (value > maximum)
            {
                return maximum;
            }

            return value;
        }

        /// <summary>
        /// Decodes as UTF-8, removes NUL padding, trims, and then cuts the result to maximumLength
        /// characters.
        /// </summary>
        private static string ParseString(byte[] bytes, int maximumLength)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return string.Empty;
            }

            string value = Encoding.UTF8.GetString(bytes).Replace("\0", string.Empty).Trim();

            if (value.Length > maximumLength)
            {
                value = value.Substring(0, maximumLength);
            }

            return value;
        }

        private static void ThrowIfDisposed(bool disposed)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(typeof(BlePeripheralClient).FullName);
            }
        }

        private void ThrowIfDisposed()
        {
            ThrowIfDisposed(_disposed);
        }

        /// <summary>
        /// A second call does nothing. The release is not awaited: if a force characteristic is
        /// open, the device objects are disposed only after its descriptor write completes, which
        /// can happen after Dispose has returned. If no force characteristic is open, the whole
        /// release runs before the next line.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The open device is released first. Marking disposed then makes later calls throw
            // ObjectDisposedException, except DisconnectAsync, which returns.
            _ = ReleaseDeviceAsync(notifyDisconnected: true);
            _disposed = true;
            _configOperationLock.Dispose();
        }
    }
}
