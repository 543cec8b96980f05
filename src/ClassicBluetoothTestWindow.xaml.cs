/*
 * Lists paired Bluetooth Classic devices that offer the RFCOMM serial port service, and drives a
 * shared tonnage monitor service through connecting, protocol detection, single peak reads and
 * continuous polling. The monitor is fetched from AppServices on every access, so its connection,
 * protocol and polling state do not depend on this window. The constructor subscribes to five
 * service events and OnClosed removes them. Each handler queues its UI work on the dispatcher.
 * Buttons follow a fixed order: connecting enables detection, a known protocol enables reads and
 * polling, and polling disables single reads until it is stopped.
 */
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth.Rfcomm;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Windows;
using ForceView.Bluetooth;
using ForceView.Models;
using ForceView.Services;

namespace ForceView
{
    public partial class ClassicBluetoothTestWindow : Window
    {
        /// <summary>
        /// Resolved through AppServices on each access; the window stores no reference of its own.
        /// </summary>
        private TonnageMonitorService Monitor
        {
            get { return AppServices.TonnageMonitorService; }
        }

        /// <summary>
        /// Backing list for DeviceGrid. After an item's Status changes, the code calls
        /// DeviceGrid.Items.Refresh so the grid redraws.
        /// </summary>
        private readonly ObservableCollection<ClassicBluetoothDeviceItem> _devices
            = new ObservableCollection<ClassicBluetoothDeviceItem>();

        public ClassicBluetoothTestWindow()
        {
            InitializeComponent();
            // Bound once here. RefreshDevicesAsync clears and refills this same collection rather
            // than replacing it, so the binding stays valid.
            DeviceGrid.ItemsSource = _devices;
            // Each subscription is removed again in OnClosed. Without that, the service's event
            // delegates would keep referencing and calling into a closed window.
            Monitor.RawDataReceived += Monitor_RawDataReceived;
            Monitor.ReadingReceived += Monitor_ReadingReceived;
            Monitor.ConnectionStateChanged += Monitor_ConnectionStateChanged;
            Monitor.StatusChanged += Monitor_StatusChanged;
            Monitor.Error += Monitor_Error;
            Loaded += ClassicBluetoothTestWindow_Loaded;
        }

        private async void ClassicBluetoothTestWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Refresh comes first and restore second. The refresh re-enables Connect and rebuilds
            // rows as Paired, and RestoreMonitorState then sets the remaining buttons from the
            // service's current state.
            await RefreshDevicesAsync();
            RestoreMonitorState();
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshDevicesAsync();
        }

        /// <summary>
        /// Queries Windows for paired devices exposing the RFCOMM SerialPort service ID and
        /// rebuilds _devices from the result. Refresh and Connect are disabled during the query,
        /// and the finally block re-enables them whether the query succeeds or throws.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshDevicesAsync()
        {
            try
            {
                RefreshButton.IsEnabled = false;
                ConnectButton.IsEnabled = false;
                StatusText.Text = "Searching paired RFCOMM devices...";
                // Cleared before the await, so if enumeration fails the grid stays empty and the
                // status reports the failure.
                _devices.Clear();
                var found = await DeviceInformation.FindAllAsync(
                    RfcommDeviceService.GetDeviceSelector(RfcommServiceId.SerialPort));
                foreach (DeviceInformation d in found)
                {
                    // Every entry gets the same service label and starts as Paired. A blank or
                    // whitespace name shows as "(Unnamed device)", while Id keeps the value that
                    // ConnectAsync is given.
                    _devices.Add(new ClassicBluetoothDeviceItem
                    {
                        Id = d.Id,
                        Name = string.IsNullOrWhiteSpace(d.Name) ? "(Unnamed device)" : d.Name,
                        ServiceName = "Serial Port (SPP)",
                        Status = "Paired"
                    });
                }
                // The plural suffix follows the count: 1 gives "1 paired SPP service found.",
                // while 0 or 3 give "services".
                StatusText.Text = string.Format("{0} paired SPP service{1} found.",
                    _devices.Count, _devices.Count == 1 ? "" : "s");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Unable to enumerate paired Bluetooth Classic devices:\n\n" + ex.Message,
                    "ForceView", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = "Device enumeration failed.";
            }
            finally
            {
                RefreshButton.IsEnabled = true;
                ConnectButton.IsEnabled = true;
            }
        }

        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Works on the grid's selected row. With no selection, the user is told to select one
            // and nothing else changes.
            var selected = DeviceGrid.SelectedItem as ClassicBluetoothDeviceItem;
            if (selected == null)
            {
                MessageBox.Show(this, "Select the tonnage monitor first.",
                    "ForceView", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                ConnectButton.IsEnabled = false;
                RefreshButton.IsEnabled = false;
                // Refreshed before the await so "Connecting" is visible while the connection is
                // being made.
                selected.Status = "Connecting";
                DeviceGrid.Items.Refresh();
                await Monitor.ConnectAsync(selected.Id, selected.Name);
                selected.Status = "Connected";
                DeviceGrid.Items.Refresh();
                // After connecting, Disconnect and Detect Protocol are turned on and Send, Read
                // Peak and both polling buttons are turned off. Reading and polling wait for
                // DetectProtocolButton_Click to find a known protocol.
                DisconnectButton.IsEnabled = true;
                SendButton.IsEnabled = false;
                DetectProtocolButton.IsEnabled = true;
                ReadPeakButton.IsEnabled = false;
                StartPollingButton.IsEnabled = false;
                StopPollingButton.IsEnabled = false;
            }
            catch (Exception ex)
            {
                // On failure the row shows "Connection failed". The finally block re-enables
                // Connect and Refresh in both outcomes, so the user can retry.
                selected.Status = "Connection failed";
                DeviceGrid.Items.Refresh();
                MessageBox.Show(this,
                    "Unable to connect:\n\n" + ex.Message,
                    "ForceView", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ConnectButton.IsEnabled = true;
                RefreshButton.IsEnabled = true;
            }
        }

        private async void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Waits for the service to disconnect before resetting the UI: action buttons off,
            // channel fields back to a dash, and every row back to Paired whichever one was
            // connected.
            await Monitor.DisconnectAsync();
            DisconnectButton.IsEnabled = false;
            SendButton.IsEnabled = false;
            DetectProtocolButton.IsEnabled = false;
            ReadPeakButton.IsEnabled = false;
            StartPollingButton.IsEnabled = false;
            StopPollingButton.IsEnabled = false;
            ClearReadingDisplay();
            foreach (ClassicBluetoothDeviceItem d in _devices) d.Status = "Paired";
            DeviceGrid.Items.Refresh();
        }

        /// <summary>
        /// Shared reset for the five channel fields. It runs when a reading is absent or too short,
        /// and on disconnect.
        /// </summary>
        private void ClearReadingDisplay()
        {
            Ch0Text.Text = "—";
            Ch1Text.Text = "—";
            Ch2Text.Text = "—";
            Ch3Text.Text = "—";
            Ch4Text.Text = "—";
        }

        /// <summary>
        /// Shows an information box and returns without sending anything to the device.
        /// </summary>
        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(this,
                "Manual transmission is temporarily disabled while the shared tonnage-monitor service is being tested.",
                "Manual Transmit Test", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// An Unknown result is not treated as an error. It leaves reading and polling disabled,
        /// and the status line names Unknown.
        /// </summary>
        private async void DetectProtocolButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DetectProtocolButton.IsEnabled = false;
                StatusText.Text = "Detecting tonnage-monitor protocol...";
                await Monitor.DetectProtocolAsync();
                bool detected = Monitor.ProtocolType != TonnageMonitorProtocolType.Unknown;
                ReadPeakButton.IsEnabled = detected;
                StartPollingButton.IsEnabled = detected;
                StopPollingButton.IsEnabled = false;
                StatusText.Text = "Protocol detected: " + Monitor.ProtocolType + ".";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Protocol detection failed.";
                MessageBox.Show(this, ex.Message, "Protocol Detection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Detect stays available only while connected with the protocol still Unknown.
                // After a successful detection or a lost link the button turns off; after an
                // Unknown result or an exception with the link up, it can be pressed again.
                DetectProtocolButton.IsEnabled = Monitor.IsConnected &&
                    Monitor.ProtocolType == TonnageMonitorProtocolType.Unknown;
            }
        }

        /// <summary>
        /// Every monitor handler passes its work to Dispatcher.BeginInvoke. Controls are therefore
        /// updated on the window's thread whichever thread raised the event, and the raiser does
        /// not wait for the update.
        /// </summary>
        private void Monitor_RawDataReceived(object sender, ClassicDataReceivedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                AppendLog("RX", e.Data);
            }));
        }

        private void Monitor_ReadingReceived(object sender, TonnageReadingEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                DisplayReading(e.Reading);
            }));
        }

        private void Monitor_ConnectionStateChanged(object sender, ClassicConnectionStateEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                StatusText.Text = e.Message;
                // Any state other than Connected counts as disconnected. It resets buttons,
                // readings and row statuses the same way DisconnectButton_Click does.
                bool connected = e.State == ClassicConnectionState.Connected;
                DisconnectButton.IsEnabled = connected;
                SendButton.IsEnabled = false;
                if (!connected)
                {
                    DetectProtocolButton.IsEnabled = false;
                    ReadPeakButton.IsEnabled = false;
                    StartPollingButton.IsEnabled = false;
                    StopPollingButton.IsEnabled = false;
                    ClearReadingDisplay();
                    foreach (ClassicBluetoothDeviceItem d in _devices) d.Status = "Paired";
                    DeviceGrid.Items.Refresh();
                }
                else
                {
                    // On a connection, detection is offered only if the service does not already
                    // know the protocol; the reading and polling buttons are left as they were.
                    DetectProtocolButton.IsEnabled = Monitor.ProtocolType == TonnageMonitorProtocolType.Unknown;
                }
            }));
        }

        private void Monitor_StatusChanged(object sender, TonnageMonitorStatusEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                StatusText.Text = e.Message;
            }));
        }

        private void Monitor_Error(object sender, ClassicErrorEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                // The exception message, when present, is appended after a space. The buttons are
                // then recomputed from the service: connected with a known protocol and not
                // polling turns Read and Start on and Stop off.
                StatusText.Text = e.Message + (e.Exception == null ? string.Empty : " " + e.Exception.Message);
                ReadPeakButton.IsEnabled = Monitor.IsConnected &&
                    Monitor.ProtocolType != TonnageMonitorProtocolType.Unknown && !Monitor.IsPolling;
                StartPollingButton.IsEnabled = ReadPeakButton.IsEnabled;
                StopPollingButton.IsEnabled = Monitor.IsPolling;
            }));
        }

        private void DisplayReading(TonnageMonitorReading reading)
        {
            // Five text fields are filled, so at least five channel values are needed. A null
            // reading or fewer channels clears the display instead.
            if (reading == null || reading.Channels == null || reading.Channels.Length < 5)
            {
                ClearReadingDisplay();
                return;
            }

            // DecimalPoint is clamped to 0 through 4 before building the format. A value of 2
            // gives "F2", so 3.14159 shows as "3.14"; -1 becomes "F0" and 7 becomes "F4".
            int decimals = Math.Max(0, Math.Min(4, reading.DecimalPoint));
            Ch0Text.Text = reading.Channels[0].ToString("F" + decimals);
            Ch1Text.Text = reading.Channels[1].ToString("F" + decimals);
            Ch2Text.Text = reading.Channels[2].ToString("F" + decimals);
            Ch3Text.Text = reading.Channels[3].ToString("F" + decimals);
            Ch4Text.Text = reading.Channels[4].ToString("F" + decimals);
        }

        /// <summary>
        /// Each entry holds a local timestamp with milliseconds, the direction tag, the hex rows
        /// and the printable ASCII form, followed by a blank line. The box then scrolls to the
        /// newest entry.
        /// </summary>
        private void AppendLog(string direction, byte[] data)
        {
            string time = DateTime.Now.ToString("HH:mm:ss.fff");
            string ascii = ToPrintableAscii(data);
            string hex = FormatHexLines(data);
            ReceiveLogTextBox.AppendText(string.Format(
                "{0} {1}  HEX:\r\n{2}\r\n             ASCII: {3}\r\n\r\n",
                time, direction, hex, ascii));
            ReceiveLogTextBox.ScrollToEnd();
        }

        /// <summary>
        /// Splits the data into rows of 16 bytes, each indented by 13 spaces and written as
        /// two-digit uppercase hex. For example, 20 bytes give one row of 16 and one of 4. TrimEnd
        /// removes the last row's trailing space and newline, and null or empty input gives an
        /// empty string.
        /// </summary>
        private static string FormatHexLines(byte[] data)
        {
            if (data == null || data.Length == 0) return string.Empty;
            var sb = new StringBuilder();
            for (int i = 0; i < data.Length; i += 16)
            {
                int count = Math.Min(16, data.Length - i);
                sb.Append("             ");
                for (int j = 0; j < count; j++)
                {
                    sb.Append(data[i + j].ToString("X2"));
                    sb.Append(' ');
                }
                sb.AppendLine();
            }
            return sb.ToString().TrimEnd();
        }

        private static string ToPrintableAscii(byte[] data)
        {
            if (data == null) return string.Empty;
            var sb = new StringBuilder(data.Length);
            foreach (byte b in data)
            {
                // Only bytes 32 to 126 appear as characters; all others become '.', so the output
                // length equals the input length.
                sb.Append(b >= 32 && b <= 126 ? (char)b : '.');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Commas and hyphens become separators and 0x or 0X prefixes are removed before splitting
        /// on whitespace. For example, "0x1A, ff-02" yields 1A, FF, 02. Blank input throws, and so
        /// does any token that is not a single-byte hex value, such as "1FF".
        /// </summary>
        private static byte[] ParseHexBytes(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidOperationException("Enter one or more hexadecimal bytes.");

            string[] tokens = text.Replace(",", " ").Replace("-", " ")
                .Replace("0x", "").Replace("0X", "")
                .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var result = new byte[tokens.Length];
            for (int i = 0; i < tokens.Length; i++)
            {
                byte value;
                if (!byte.TryParse(tokens[i], NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out value))
                {
                    throw new FormatException("'" + tokens[i] + "' is not a valid hexadecimal byte.");
                }
                result[i] = value;
            }
            return result;
        }

        private void ClearLogButton_Click(object sender, RoutedEventArgs e)
        {
            ReceiveLogTextBox.Clear();
        }

        /// <summary>
        /// Detaches the five constructor handlers but does not disconnect or stop polling. A window
        /// opened later picks that state up through RestoreMonitorState.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            Monitor.RawDataReceived -= Monitor_RawDataReceived;
            Monitor.ReadingReceived -= Monitor_ReadingReceived;
            Monitor.ConnectionStateChanged -= Monitor_ConnectionStateChanged;
            Monitor.StatusChanged -= Monitor_StatusChanged;
            Monitor.Error -= Monitor_Error;
            base.OnClosed(e);
        }

        /// <summary>
        /// Read and Start are disabled during the await. The finally block turns them back on only
        /// if the link is still up, the protocol is known and polling is not running.
        /// </summary>
        private async void ReadPeakButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ReadPeakButton.IsEnabled = false;
                StartPollingButton.IsEnabled = false;
                StatusText.Text = "Reading peak values...";

                TonnageMonitorReading reading = await Monitor.ReadOnceAsync();
                DisplayReading(reading);
                // DisplayReading clears the fields when the reading has fewer than five channels,
                // but the status line still reports the metadata.
                StatusText.Text = string.Format(
                    "Peak values received. Channels: {0}, DP: {1}, Cal mode: {2}, Protocol: {3}.",
                    reading.ChannelCount, reading.DecimalPoint,
                    reading.CalibrationMode, reading.Protocol);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Unable to read peak values.";
                MessageBox.Show(this, ex.Message, "Peak Reading Test",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                bool connected = Monitor.IsConnected &&
                    Monitor.ProtocolType != TonnageMonitorProtocolType.Unknown;
                ReadPeakButton.IsEnabled = connected && !Monitor.IsPolling;
                StartPollingButton.IsEnabled = connected && !Monitor.IsPolling;
            }
        }

        /// <summary>
        /// Polling swaps the controls: Read and Start go off and Stop comes on. If StartPolling
        /// throws, the buttons are left as they were and a warning is shown.
        /// </summary>
        private void StartPollingButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Monitor.StartPolling();
                ReadPeakButton.IsEnabled = false;
                StartPollingButton.IsEnabled = false;
                StopPollingButton.IsEnabled = true;
                StatusText.Text = "Continuous peak polling started.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Tonnage Monitor",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void StopPollingButton_Click(object sender, RoutedEventArgs e)
        {
            // After stopping, Read and Start return only with a live link and a known protocol,
            // and Stop is always disabled.
            Monitor.StopPolling();
            bool connected = Monitor.IsConnected &&
                Monitor.ProtocolType != TonnageMonitorProtocolType.Unknown;
            ReadPeakButton.IsEnabled = connected;
            StartPollingButton.IsEnabled = connected;
            StopPollingButton.IsEnabled = false;
            StatusText.Text = "Continuous peak polling stopped.";
        }

        /// <summary>
        /// Rebuilds the controls from the service alone. For example, connected with a known
        /// protocol and polling turns Disconnect and Stop on and Detect, Read and Start off. A
        /// stored last reading is displayed, and the status text is overwritten only when polling
        /// is active or the protocol is known.
        /// </summary>
        private void RestoreMonitorState()
        {
            bool connected = Monitor.IsConnected;
            DisconnectButton.IsEnabled = connected;
            SendButton.IsEnabled = false;
            DetectProtocolButton.IsEnabled = connected &&
                Monitor.ProtocolType == TonnageMonitorProtocolType.Unknown;
            bool supported = connected &&
                Monitor.ProtocolType != TonnageMonitorProtocolType.Unknown;
            ReadPeakButton.IsEnabled = supported && !Monitor.IsPolling;
            StartPollingButton.IsEnabled = supported && !Monitor.IsPolling;
            StopPollingButton.IsEnabled = supported && Monitor.IsPolling;
            if (Monitor.LastReading != null)
            {
                DisplayReading(Monitor.LastReading);
            }
            if (Monitor.IsPolling)
            {
                StatusText.Text = "Continuous tonnage-monitor polling is active.";
            }
            else if (supported)
            {
                StatusText.Text = "Connected. Protocol: " + Monitor.ProtocolType + ".";
            }
        }
    }
}
