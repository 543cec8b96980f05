/*
 * Lists paired Bluetooth devices that offer the RFCOMM Serial Port service, then connects the
 * shared tonnage monitor service to the chosen one. After connecting, it detects the protocol,
 * starts polling and shows live five-channel readings. The window holds no connection of its own:
 * labels, row statuses and button states are rebuilt from the monitor service by
 * RestoreMonitorState after every refresh, operation or monitor event. Monitor events are
 * marshalled onto the UI thread with Dispatcher.BeginInvoke. Connect and disconnect share one busy
 * flag, so only one of them runs at a time.
 */
using ForceView.Bluetooth;
using ForceView.Models;
using ForceView.Services;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;

namespace ForceView
{
    public partial class TonnageMonitorConnectionWindow : Window
    {
        /// <summary>
        /// Read on every access rather than cached, so each use sees whatever
        /// AppServices.TonnageMonitorService holds at that moment.
        /// </summary>
        private TonnageMonitorService Monitor => AppServices.TonnageMonitorService;

        /// <summary>
        /// Bound as the grid's item source in the constructor; rows have their Status changed in
        /// place, and the code calls DeviceGrid.Items.Refresh afterwards to redraw them.
        /// </summary>
        private readonly ObservableCollection<ClassicBluetoothDeviceItem> _devices =
            new ObservableCollection<ClassicBluetoothDeviceItem>();

        /// <summary>
        /// Guards ConnectSelectedAsync and DisconnectButton_Click against re-entry, for example a
        /// double-click arriving while a connect is still awaiting; while it is set,
        /// UpdateButtonStates also disables every button and the grid.
        /// </summary>
        private bool _connectionOperationInProgress;

        public TonnageMonitorConnectionWindow()
        {
            InitializeComponent();

            DeviceGrid.ItemsSource = _devices;

            // These four handlers are detached in OnClosed, so the service stops calling into this
            // window once it closes.
            Monitor.ReadingReceived += Monitor_ReadingReceived;
            Monitor.ConnectionStateChanged += Monitor_ConnectionStateChanged;
            Monitor.StatusChanged += Monitor_StatusChanged;
            Monitor.Error += Monitor_Error;

            Loaded += TonnageMonitorConnectionWindow_Loaded;
        }

        private async void TonnageMonitorConnectionWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Restoring after the refresh lets freshly built rows pick up the monitor's current
            // connection, protocol and last reading, for example when the window is opened while
            // already connected.
            await RefreshDevicesAsync();
            RestoreMonitorState();
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshDevicesAsync();
            RestoreMonitorState();
        }

        private async Task RefreshDevicesAsync()
        {
            try
            {
                // Disabled during enumeration; the finally block re-enables Refresh and leaves
                // Connect to UpdateButtonStates.
                RefreshButton.IsEnabled = false;
                ConnectButton.IsEnabled = false;
                StatusText.Text = "Searching paired Bluetooth devices...";

                // Cleared first so a repeated refresh replaces the rows instead of appending
                // duplicates.
                _devices.Clear();

                // The selector restricts FindAllAsync to RFCOMM Serial Port services, so each
                // result's Id is the service id later passed to ConnectAsync.
                string sppSelector =
                    RfcommDeviceService.GetDeviceSelector(RfcommServiceId.SerialPort);

                DeviceInformationCollection paired =
                    await DeviceInformation.FindAllAsync(sppSelector);

                foreach (DeviceInformation device in paired)
                {
                    string displayName = string.IsNullOrWhiteSpace(device.Name)
                        ? "(Unnamed device)"
                        : device.Name;

                    // Both names start from device.Name, but only displayName may later be
                    // replaced by the parent device's name read through the RFCOMM service.
                    string serviceName = string.IsNullOrWhiteSpace(device.Name)
                        ? "Serial Port (SPP)"
                        : device.Name;

                    RfcommDeviceService service = null;

                    try
                    {
                        // The service is opened only to read its parent device's name and is
                        // disposed in finally; a failure here is swallowed per entry, so one
                        // unreadable entry does not stop the listing.
                        service = await RfcommDeviceService.FromIdAsync(device.Id);

                        if (service != null &&
                            service.Device != null &&
                            !string.IsNullOrWhiteSpace(service.Device.Name))
                        {
                            displayName = service.Device.Name;
                        }
                    }
                    catch
                    {
                        // Keep DeviceInformation values when full RFCOMM service metadata is unavailable.
                    }
                    finally
                    {
                        service?.Dispose();
                    }

                    // Ordinal comparison: a row counts as connected only when its id exactly
                    // equals the service id the monitor reports.
                    bool isConnected =
                        Monitor.IsConnected &&
                        string.Equals(Monitor.ConnectedServiceId, device.Id, StringComparison.Ordinal);

                    var item = new ClassicBluetoothDeviceItem
                    {
                        Id = device.Id,
                        Name = displayName,
                        ServiceName = serviceName,
                        Status = isConnected ? "Connected" : "Paired"
                    };

                    _devices.Add(item);

                    if (isConnected)
                        DeviceGrid.SelectedItem = item;
                }

                // For example 1 row gives "1 paired SPP service found." and 3 rows give "3 paired
                // SPP services found."
                StatusText.Text =
                    $"{_devices.Count} paired SPP service{(_devices.Count == 1 ? "" : "s")} found.";
            }
            catch (Exception ex)
            {
                // Reached when enumeration itself fails; rows added before the failure stay in the
                // grid.
                StatusText.Text = "Device enumeration failed.";
                MessageBox.Show(
                    this,
                    "Unable to enumerate paired Bluetooth devices:\n\n" + ex.Message,
                    "Tonnage Monitor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                RefreshButton.IsEnabled = true;
                // UpdateButtonStates sets Refresh to the inverse of the busy flag, so it overrides
                // the line above while a connect or disconnect is running.
                UpdateButtonStates();
            }
        }

        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            await ConnectSelectedAsync();
        }

        private async void DeviceGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Connect is enabled only when idle and not connected, so a double-click follows the
            // same rule as the button.
            if (ConnectButton.IsEnabled)
                await ConnectSelectedAsync();
        }

        private async Task ConnectSelectedAsync()
        {
            // A second request while one is running is dropped, not queued.
            if (_connectionOperationInProgress)
                return;

            var selected = DeviceGrid.SelectedItem as ClassicBluetoothDeviceItem;

            if (selected == null)
            {
                MessageBox.Show(
                    this,
                    "Select the tonnage monitor first.",
                    "Tonnage Monitor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Set before the first await so any re-entrant click returns early; the next
            // UpdateButtonStates call locks the controls.
            _connectionOperationInProgress = true;

            try
            {
                UpdateButtonStates();

                selected.Status = "Connecting";
                DeviceGrid.Items.Refresh();
                StatusText.Text = $"Connecting to {selected.Name}...";

                // Any existing connection is closed before the new one is opened.
                if (Monitor.IsConnected)
                    await Monitor.DisconnectAsync();

                await Monitor.ConnectAsync(selected.Id, selected.Name);

                selected.Status = "Detecting protocol";
                DeviceGrid.Items.Refresh();
                StatusText.Text = "Connected. Detecting RV2 or RV1...";

                // The steps run strictly in order: connect, then detect protocol, then start
                // polling. An exception at any step skips the rest and lands in the catch.
                await Monitor.DetectProtocolAsync();

                selected.Status = "Connected";
                DeviceGrid.Items.Refresh();
                ProtocolText.Text = GetProtocolDisplayName(Monitor.ProtocolType);
                StatusText.Text = $"{ProtocolText.Text} detected. Starting live readings...";

                // PollingText is set at once here, but RestoreMonitorState in finally rewrites it
                // from Monitor.IsPolling.
                Monitor.StartPolling();
                PollingText.Text = "Active";
                StatusText.Text = "Connected and receiving live readings.";
            }
            catch (Exception ex)
            {
                // RestoreMonitorState in finally resets every row to Connected or Paired, so this
                // status is replaced at once; StatusText survives because RestoreMonitorState does
                // not touch it.
                selected.Status = "Connection failed";
                DeviceGrid.Items.Refresh();
                StatusText.Text = "Unable to establish monitor communication.";

                MessageBox.Show(
                    this,
                    "Unable to connect to the tonnage monitor:\n\n" + ex.Message,
                    "Tonnage Monitor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Cleared before RestoreMonitorState so UpdateButtonStates re-enables the
                // controls.
                _connectionOperationInProgress = false;
                RestoreMonitorState();
            }
        }

        private async void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (_connectionOperationInProgress)
                return;

            _connectionOperationInProgress = true;

            try
            {
                StatusText.Text = "Disconnecting tonnage monitor...";
                await Monitor.DisconnectAsync();

                // The display is blanked here, but RestoreMonitorState in finally shows
                // Monitor.LastReading again if the service still holds one.
                foreach (ClassicBluetoothDeviceItem item in _devices)
                    item.Status = "Paired";

                DeviceGrid.Items.Refresh();
                ClearReadingDisplay();
                StatusText.Text = "Tonnage monitor disconnected.";
            }
            catch (Exception ex)
            {
                // Shown only as a warning; the finally block recomputes the view from the service
                // either way.
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Tonnage Monitor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                _connectionOperationInProgress = false;
                RestoreMonitorState();
            }
        }

        private void Monitor_ReadingReceived(object sender, TonnageReadingEventArgs e)
        {
            // BeginInvoke queues the update on the UI thread without making the raising thread
            // wait for it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                DisplayReading(e.Reading);

                PollingText.Text = "Active";
                StatusText.Text = "Receiving live tonnage readings.";
            }));
        }

        private void Monitor_ConnectionStateChanged(object sender, ClassicConnectionStateEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Only the Disconnected state resets rows and blanks readings; every state
                // refreshes through RestoreMonitorState, and a non-blank message then overwrites
                // the status text.
                if (e.State == ClassicConnectionState.Disconnected)
                {
                    foreach (ClassicBluetoothDeviceItem item in _devices)
                        item.Status = "Paired";

                    DeviceGrid.Items.Refresh();
                    ClearReadingDisplay();
                }

                RestoreMonitorState();

                if (!string.IsNullOrWhiteSpace(e.Message))
                    StatusText.Text = e.Message;
            }));
        }

        private void Monitor_StatusChanged(object sender, TonnageMonitorStatusEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                StatusText.Text = e.Message;
                RestoreMonitorState();
            }));
        }

        private void Monitor_Error(object sender, ClassicErrorEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // For example, message "Read failed" with exception message "Timeout" shows "Read
                // failed Timeout"; with no exception only the message shows.
                string detail = e.Exception == null
                    ? string.Empty
                    : " " + e.Exception.Message;

                StatusText.Text = e.Message + detail;
                RestoreMonitorState();
            }));
        }

        /// <summary>
        /// Rebuilds the view from the monitor: device name, protocol only when connected and known
        /// (otherwise a dash), and polling state. It leaves StatusText alone, so callers' messages
        /// survive.
        /// </summary>
        private void RestoreMonitorState()
        {
            bool connected = Monitor.IsConnected;
            bool hasProtocol = connected && Monitor.ProtocolType != TonnageMonitorProtocolType.Unknown;

            ConnectedDeviceText.Text = connected ? Monitor.ConnectedDeviceName : "Not connected";
            ProtocolText.Text = hasProtocol ? GetProtocolDisplayName(Monitor.ProtocolType) : "—";
            PollingText.Text = Monitor.IsPolling ? "Active" : "Stopped";

            // A last reading is shown even when disconnected; the readings are cleared only when
            // there is neither a connection nor a reading.
            if (Monitor.LastReading != null)
            {
                DisplayReading(Monitor.LastReading);
            }
            else if (!connected)
            {
                ClearReadingDisplay();
            }

            // Overwrites transient row statuses such as Connecting, Detecting protocol or
            // Connection failed.
            foreach (ClassicBluetoothDeviceItem item in _devices)
            {
                bool isConnectedDevice =
                    connected &&
                    string.Equals(item.Id, Monitor.ConnectedServiceId, StringComparison.Ordinal);

                item.Status = isConnectedDevice ? "Connected" : "Paired";
            }

            DeviceGrid.Items.Refresh();
            UpdateButtonStates();
        }

        private void UpdateButtonStates()
        {
            // When busy, all four controls are disabled. When idle and disconnected, refresh,
            // connect and the grid are enabled. When idle and connected, only refresh and
            // disconnect are enabled, and the grid is locked so the selection cannot change.
            bool busy = _connectionOperationInProgress;

            RefreshButton.IsEnabled = !busy;
            ConnectButton.IsEnabled = !busy && !Monitor.IsConnected;
            DisconnectButton.IsEnabled = !busy && Monitor.IsConnected;
            DeviceGrid.IsEnabled = !busy && !Monitor.IsConnected;
        }

        private void DisplayReading(TonnageMonitorReading reading)
        {
            // At least five channels are needed because indexes 0 through 4 are shown; extra
            // channels are ignored and a shorter array blanks the display.
            if (reading == null ||
                reading.Channels == null ||
                reading.Channels.Length < 5)
            {
                ClearReadingDisplay();
                return;
            }

            // Clamped to 0 through 4: a DecimalPoint of 2 gives format "F2", so 1234.5 shows as
            // "1234.50"; -1 becomes F0 and 7 becomes F4.
            int decimalPoint = Math.Max(0, Math.Min(4, reading.DecimalPoint));
            string format = "F" + decimalPoint;

            Ch0Text.Text = reading.Channels[0].ToString(format);
            Ch1Text.Text = reading.Channels[1].ToString(format);
            Ch2Text.Text = reading.Channels[2].ToString(format);
            Ch3Text.Text = reading.Channels[3].ToString(format);
            Ch4Text.Text = reading.Channels[4].ToString(format);

            // Twelve-hour clock with the culture's AM/PM designator, for example 14:05:09 shows as
            // "2:05:09 PM" where those designators apply.
            LastUpdateText.Text = reading.Timestamp.ToString("h:mm:ss tt");
        }

        private void ClearReadingDisplay()
        {
            Ch0Text.Text = "—";
            Ch1Text.Text = "—";
            Ch2Text.Text = "—";
            Ch3Text.Text = "—";
            Ch4Text.Text = "—";
            LastUpdateText.Text = "—";
        }

        /// <summary>
        /// Any value other than Rv2 or Rv1, including Unknown, maps to "Unknown".
        /// </summary>
        private static string GetProtocolDisplayName(TonnageMonitorProtocolType protocol)
        {
            switch (protocol)
            {
                case TonnageMonitorProtocolType.Rv2:
                    return "RV2";
                case TonnageMonitorProtocolType.Rv1:
                    return "RV1";
                default:
                    return "Unknown";
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Detaches exactly the four handlers attached in the constructor, so the service holds
            // no delegates into this closed window.
            Monitor.ReadingReceived -= Monitor_ReadingReceived;
            Monitor.ConnectionStateChanged -= Monitor_ConnectionStateChanged;
            Monitor.StatusChanged -= Monitor_StatusChanged;
            Monitor.Error -= Monitor_Error;

            base.OnClosed(e);
        }
    }
}
