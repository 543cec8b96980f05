/*
 * Scans for Bluetooth LE advertisements that list the force service, shows each device as one row
 * keyed by its Bluetooth address, and lets the user connect up to four checked devices, assign
 * each to a corner and edit a device's configuration. Advertisements and orchestrator events
 * arrive off the UI thread and are queued onto the dispatcher before they touch the two device
 * collections or any control. The window subscribes to the shared orchestrator in its constructor
 * and unsubscribes in OnClosed. Devices that are already connected are loaded when the window
 * opens, so reopening it shows existing connections. Corner choices are written to the corner
 * store, and then every row's corner is read back from it.
 */
using Windows.Devices.Bluetooth.Advertisement;
using ForceView.Bluetooth;
using ForceView.Models;
using ForceView.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ForceView
{
    public partial class AutoCellAssignmentWindow : Window
    {
        /// <summary>
        /// Created once in ConfigureWatcher and reused for every scan, so each Start and Stop works
        /// on the same filter and handlers.
        /// </summary>
        private BluetoothLEAdvertisementWatcher _watcher;
        /// <summary>
        /// Bound to the grid. Every row is added here and to _devicesByAddress together, and both
        /// are cleared together, so the two always hold the same items.
        /// </summary>
        private readonly ObservableCollection<AutoCellScanItem> _devices = new();
        private readonly Dictionary<ulong, AutoCellScanItem> _devicesByAddress = new();
        /// <summary>
        /// Set while a corner change is being applied, so any SelectionChanged raised while
        /// RefreshCornerAssignments rewrites item.Corner returns early instead of writing back to
        /// the store.
        /// </summary>
        private bool _updatingCornerAssignments;

        /// <summary>
        /// These read the shared AppServices instances on each access, so the window and the rest
        /// of the program act on the same orchestrator and store.
        /// </summary>
        private BleOrchestrator Ble => AppServices.BleOrchestrator;
        private CornerStore Corners => AppServices.CornerStore;

        public AutoCellAssignmentWindow()
        {
            InitializeComponent();

            // The source is set before LoadConnectedDevices adds rows, so those rows appear in the
            // grid straight away.
            DeviceGrid.ItemsSource = _devices;
            ConfigureWatcher();
            SubscribeToOrchestrator();
            LoadConnectedDevices();
        }

        private void ConfigureWatcher()
        {
            // Active scanning also requests scan responses, which can carry fields such as the
            // local name that the primary advertisement leaves out.
            _watcher = new BluetoothLEAdvertisementWatcher
            {
                ScanningMode = BluetoothLEScanningMode.Active
            };

            _watcher.AdvertisementFilter.Advertisement.ServiceUuids.Add(BleConstants.ForceService);
            _watcher.Received += Watcher_Received;
            _watcher.Stopped += Watcher_Stopped;
        }

        private void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With nothing connected, the list is rebuilt from scratch. Otherwise rows are
                // kept so connected devices stay visible, and RSSI is set to 0 until a fresh
                // advertisement reports a new value.
                if (Ble.ConnectedCount == 0)
                {
                    _devices.Clear();
                    _devicesByAddress.Clear();
                }
                else
                {
                    foreach (var device in _devices) device.Rssi = 0;
                }

                // Start is called before the buttons change, so if it throws, the error is shown
                // and the buttons keep their previous state.
                _watcher.Start();
                ScanButton.IsEnabled = false;
                StopScanButton.IsEnabled = true;
                StatusText.Text = "Scanning for AutoCells...";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Unable to start the BLE scan:\n\n" + ex.Message,
                    "ForceView", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void StopScanButton_Click(object sender, RoutedEventArgs e)
        {
            StopScanning();
        }

        private void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            // Received runs off the UI thread. BeginInvoke queues the work onto the dispatcher, so
            // both collections are only changed on that thread and no lock is needed.
            Dispatcher.BeginInvoke(() =>
            {
                // The first advertisement from an address creates a row. Later ones update only
                // the name and signal strength.
                if (!_devicesByAddress.TryGetValue(args.BluetoothAddress, out var item))
                {
                    string name = args.Advertisement.LocalName;
                    if (string.IsNullOrWhiteSpace(name)) name = "(Unnamed AutoCell)";

                    // The corner is looked up in the store by address, so a device keeps its
                    // earlier assignment when it is rediscovered.
                    item = new AutoCellScanItem
                    {
                        BluetoothAddress = args.BluetoothAddress,
                        Name = name,
                        Rssi = args.RawSignalStrengthInDBm,
                        Status = "Discovered",
                        Corner = Corners.Get(args.BluetoothAddress)
                    };

                    _devicesByAddress.Add(args.BluetoothAddress, item);
                    _devices.Add(item);
                }
                else
                {
                    // Once a configuration has arrived, the name comes from the configuration, and
                    // advertised names no longer replace it.
                    if (item.Config == null && !string.IsNullOrWhiteSpace(args.Advertisement.LocalName))
                        item.Name = args.Advertisement.LocalName;
                    item.Rssi = args.RawSignalStrengthInDBm;
                }

                // Example: with one device this reads "1 AutoCell found"; with three it reads "3
                // AutoCells found".
                StatusText.Text = $"Scanning... {_devices.Count} AutoCell{(_devices.Count == 1 ? string.Empty : "s")} found";
            });
        }

        /// <summary>
        /// Stopped also fires when the watcher stops by itself, not only after StopScanning, so the
        /// buttons are restored in either case.
        /// </summary>
        private void Watcher_Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
            Dispatcher.BeginInvoke(() =>
            {
                ScanButton.IsEnabled = true;
                StopScanButton.IsEnabled = false;
                StatusText.Text = $"Scan stopped. {_devices.Count} AutoCell{(_devices.Count == 1 ? string.Empty : "s")} found.";
            });
        }

        /// <summary>
        /// The orchestrator outlives this window, so its handlers and the scan end with it.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            StopScanning();
            UnsubscribeFromOrchestrator();
            base.OnClosed(e);
        }

        /// <summary>
        /// Stop is called only while the watcher reports Started, so calling this when no scan is
        /// running does nothing.
        /// </summary>
        private void StopScanning()
        {
            if (_watcher == null) return;
            if (_watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
                _watcher.Stop();
        }

        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // IsSelected reflects the checkbox in the Use column.
            var selected = _devices.Where(item => item.IsSelected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show(this, "Check one or more AutoCells in the Use column.",
                    "ForceView", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // More than four checked rows are rejected before any scan is stopped or any
            // connection is attempted.
            if (selected.Count > 4)
            {
                MessageBox.Show(this, "A maximum of four AutoCells may be selected.",
                    "ForceView", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                ConnectButton.IsEnabled = false;
                ScanButton.IsEnabled = false;
                StopScanning();
                StatusText.Text = "Connecting to selected AutoCells...";

                // Rows that are already connected keep their status. The others show Waiting until
                // ConnectionStateChanged events move them on.
                foreach (var item in selected)
                    if (!Ble.IsConnected(item.BluetoothAddress))
                        item.Status = "Waiting";

                // The await resumes on the UI thread, so the control updates after it need no
                // dispatching.
                await Ble.ConnectSelectedAsync(selected);
                DisconnectButton.IsEnabled = Ble.ConnectedCount > 0;
                StatusText.Text = $"{Ble.ConnectedCount} AutoCell{(Ble.ConnectedCount == 1 ? string.Empty : "s")} connected.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Unable to complete the AutoCell connections:\n\n" + ex.Message,
                    "ForceView", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = "One or more connections failed.";
            }
            finally
            {
                // Connect and Scan are re-enabled on both success and failure. Disconnect is
                // updated only on the success path.
                ConnectButton.IsEnabled = true;
                ScanButton.IsEnabled = true;
            }
        }

        private void BleOrchestrator_ForceChanged(object sender, BleForceChangedEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                AutoCellScanItem item = FindDevice(e.BluetoothAddress);
                var client = Ble.GetClient(e.BluetoothAddress);
                // The decimal count is clamped to 0 through 3, or 2 when there is no
                // configuration. Example: DecimalPoint 5 gives 3, so 12.3456 shows as "12.346". A
                // NaN reading shows as a dash.
                int decimals = client?.Config != null
                    ? Math.Max(0, Math.Min(3, client.Config.DecimalPoint))
                    : 2;

                string display = float.IsNaN(e.Tons)
                    ? "—"
                    : e.Tons.ToString("F" + decimals);

                if (item != null)
                    item.ForceDisplay = display;

                // ForceText and the configuration panel show whichever device reported most
                // recently, so with several connected they switch between devices.
                ForceText.Text = display;

                if (client?.Config != null)
                    DisplayAutoCellConfig(client.Config);

                StatusText.Text = item != null
                    ? $"Receiving data from {item.Name}"
                    : "Receiving AutoCell data.";
            });
        }

        private void BleOrchestrator_ConfigReceived(object sender, BleConfigReceivedEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // The panel is updated even when the address has no row in the list.
                AutoCellScanItem item = FindDevice(e.BluetoothAddress);
                if (item != null)
                {
                    item.Config = e.Config;
                    // The configured device name replaces any advertised name for this row.
                    item.Name = e.Config.DeviceName;
                }

                DisplayAutoCellConfig(e.Config);
            });
        }

        private void BleOrchestrator_ConnectionStateChanged(object sender, BleConnectionStateEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                AutoCellScanItem item = FindDevice(e.BluetoothAddress);
                // Events for addresses with no row are ignored entirely, including the Disconnect
                // button update below.
                if (item == null) return;

                switch (e.State)
                {
                    case BleConnectionState.Connecting:
                        item.Status = "Connecting";
                        break;

                    case BleConnectionState.Connected:
                        item.Status = "Connected";
                        break;

                    // Any state other than Connecting or Connected counts as a disconnect, and the
                    // force and configuration are cleared so stale values are not shown.
                    default:
                        item.Status = "Disconnected";
                        item.ForceDisplay = "—";
                        item.Config = null;
                        break;
                }

                DisconnectButton.IsEnabled = Ble.ConnectedCount > 0;
            });
        }

        private void BleOrchestrator_Error(object sender, BleErrorEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                AutoCellScanItem item = FindDevice(e.BluetoothAddress);
                if (item != null)
                    item.Status = "Error";

                // Example: the message "Read failed" with an exception message "Timeout" shows as
                // "Read failed Timeout".
                StatusText.Text = e.Message + (e.Exception == null ? string.Empty : " " + e.Exception.Message);
            });
        }

        /// <summary>
        /// This is a linear search over the bound list. It finds the same item the dictionary
        /// would, because both always hold the same rows.
        /// </summary>
        private AutoCellScanItem FindDevice(ulong bluetoothAddress)
        {
            return _devices.FirstOrDefault(item => item.BluetoothAddress == bluetoothAddress);
        }

        private async void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled at once so the button cannot be clicked again while the disconnect is
            // running.
            DisconnectButton.IsEnabled = false;
            await Ble.DisconnectAllAsync();

            foreach (var item in _devices)
            {
                item.Status = "Disconnected";
                item.ForceDisplay = "—";
                item.Config = null;
                // Unchecking every row means the next Connect needs a fresh selection.
                item.IsSelected = false;
            }

            ForceText.Text = "—";
            ClearAutoCellConfigDisplay();
            StatusText.Text = "All AutoCells disconnected.";
        }

        private void DisplayAutoCellConfig(AutoCellConfig config)
        {
            if (config == null)
            {
                ClearAutoCellConfigDisplay();
                return;
            }

            ConfigNameText.Text = string.IsNullOrWhiteSpace(config.DeviceName)
                ? "—"
                : config.DeviceName;

            ConfigSerialNumberText.Text = string.IsNullOrWhiteSpace(config.SerialNumber)
                ? "—"
                : config.SerialNumber;

            ConfigCapacityText.Text = config.CapacityDisplay;
            ConfigDpText.Text = config.DecimalPoint.ToString();
            // Zero shows as "0", and any other mode value shows as "1".
            ConfigModeText.Text = config.Mode == 0 ? "0" : "1";

            ConfigFirmwareVersionText.Text = string.IsNullOrWhiteSpace(config.FirmwareVersion)
                ? "—"
                : config.FirmwareVersion;
        }

        private void ClearAutoCellConfigDisplay()
        {
            ConfigNameText.Text = "—";
            ConfigSerialNumberText.Text = "—";
            ConfigCapacityText.Text = "—";
            ConfigDpText.Text = "—";
            ConfigModeText.Text = "—";
            ConfigFirmwareVersionText.Text = "—";
        }

        /// <summary>
        /// The new corner is read from the row's Corner property, not from the combo box selection.
        /// </summary>
        private void CornerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingCornerAssignments)
                return;

            if (sender is not ComboBox comboBox)
                return;

            if (comboBox.DataContext is not AutoCellScanItem item)
                return;

            Corner newCorner = item.Corner;

            try
            {
                _updatingCornerAssignments = true;

                // After the store is updated, every row is re-read from the store, so any change
                // the store makes to other addresses also shows in the grid.
                Corners.SetExclusive(item.BluetoothAddress, newCorner);

                RefreshCornerAssignments();

                StatusText.Text = newCorner == Corner.Unassigned
                    ? $"{item.Name} is no longer assigned to a corner."
                    : $"{item.Name} assigned to {newCorner}.";
            }
            finally
            {
                // The flag is cleared in finally, so a failure in the store cannot leave corner
                // changes blocked.
                _updatingCornerAssignments = false;
            }
        }

        private void RefreshCornerAssignments()
        {
            foreach (AutoCellScanItem item in _devices)
            {
                item.Corner = Corners.Get(item.BluetoothAddress);
            }
        }

        /// <summary>
        /// Each handler queues its work onto the dispatcher, because the orchestrator may raise
        /// these events on other threads.
        /// </summary>
        private void SubscribeToOrchestrator()
        {
            Ble.ForceChanged += BleOrchestrator_ForceChanged;
            Ble.ConfigReceived += BleOrchestrator_ConfigReceived;
            Ble.ConnectionStateChanged += BleOrchestrator_ConnectionStateChanged;
            Ble.Error += BleOrchestrator_Error;
        }

        private void UnsubscribeFromOrchestrator()
        {
            Ble.ForceChanged -= BleOrchestrator_ForceChanged;
            Ble.ConfigReceived -= BleOrchestrator_ConfigReceived;
            Ble.ConnectionStateChanged -= BleOrchestrator_ConnectionStateChanged;
            Ble.Error -= BleOrchestrator_Error;
        }

        /// <summary>
        /// Adds or updates a row for each address the orchestrator reports as connected, and skips
        /// addresses that have no client.
        /// </summary>
        private void LoadConnectedDevices()
        {
            foreach (ulong address in Ble.ConnectedAddresses)
            {
                var client = Ble.GetClient(address);
                if (client == null)
                    continue;

                if (!_devicesByAddress.TryGetValue(address, out var item))
                {
                    item = new AutoCellScanItem
                    {
                        BluetoothAddress = address,
                        Name = client.DeviceName,
                        Status = "Connected",
                        Corner = Corners.Get(address),
                        IsSelected = true
                    };

                    // The indexer has the same effect as Add here, because TryGetValue has just
                    // shown the key is absent.
                    _devicesByAddress[address] = item;
                    _devices.Add(item);
                }

                item.Status = "Connected";
                item.IsSelected = true;
                item.Config = client.Config;

                // A NaN last reading leaves the force display as it is rather than formatting NaN.
                // The decimal rule is the same as in BleOrchestrator_ForceChanged.
                if (!float.IsNaN(client.LastForceTons))
                {
                    int decimals = client.Config != null
                        ? Math.Max(0, Math.Min(3, client.Config.DecimalPoint))
                        : 2;

                    item.ForceDisplay = client.LastForceTons.ToString("F" + decimals);
                }

                // Without a configuration, the row keeps its existing or initial name.
                if (client.Config != null)
                    item.Name = client.DeviceName;
            }

            DisconnectButton.IsEnabled = Ble.ConnectedCount > 0;
        }

        private async void ConfigureButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries its row. Clicks from anything else are ignored.
            if (sender is not Button button || button.Tag is not AutoCellScanItem item)
                return;

            var client = Ble.GetClient(item.BluetoothAddress);
            if (client == null || !client.IsConnected)
            {
                MessageBox.Show(this, "The selected AutoCell is not connected.",
                    "ForceView", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            AutoCellConfig currentConfig = client.Config;
            if (currentConfig == null)
            {
                MessageBox.Show(this, "The AutoCell configuration is not available yet.",
                    "ForceView", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var editor = new AutoCellConfigWindow(currentConfig)
            {
                Owner = this
            };

            // Nothing is written unless the dialog returns true and also provides a requested
            // configuration.
            if (editor.ShowDialog() != true || editor.RequestedConfig == null)
                return;

            try
            {
                button.IsEnabled = false;
                // The grid is disabled during the write, so no other row can start a second write
                // or change corners until it finishes.
                DeviceGrid.IsEnabled = false;
                StatusText.Text = "Writing AutoCell configuration...";

                AutoCellConfig updatedConfig =
                    await Ble.WriteConfigAsync(item.BluetoothAddress, editor.RequestedConfig);

                // The row and the panel take the configuration returned by the write, not the one
                // that was requested.
                item.Config = updatedConfig;
                DisplayAutoCellConfig(updatedConfig);

                StatusText.Text = "AutoCell configuration updated successfully.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Unable to update the AutoCell configuration:\n\n" + ex.Message,
                    "ForceView", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = "AutoCell configuration write failed.";
            }
            finally
            {
                DeviceGrid.IsEnabled = true;
                button.IsEnabled = true;
            }
        }
    }
}
