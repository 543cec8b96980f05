/*
 * Shows a live summary of the Bluetooth AutoCell connections, the assigned corners, the tonnage
 * monitor and service-mode state, and opens the tool dialogs. The constructor subscribes to events
 * on the shared AppServices objects. Each handler only queues RefreshStatus or
 * RefreshServiceAuthorization on the window's Dispatcher, and those methods rebuild the text from
 * the services' current state on the UI thread rather than from the event data. The AutoCell,
 * calibration and tonnage-monitor buttons open modal dialogs and refresh the summary once the
 * dialog returns. Closing is intercepted once so the tonnage monitor and all BLE devices can be
 * disconnected before the window really closes, and OnClosed removes every subscription and logs
 * out of service mode.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using ForceView.Services;
using System.Windows.Controls;
using ForceView.Bluetooth;

namespace ForceView
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by the first intercepted close, so close requests made while the disconnect is
        /// running are cancelled without starting a second shutdown.
        /// </summary>
        private bool _shutdownStarted;
        /// <summary>
        /// Set once the shutdown work has finished or failed, so the queued Close passes through
        /// MainWindow_Closing without being cancelled.
        /// </summary>
        private bool _allowClose;
        public MainWindow()
        {
            InitializeComponent();

            // Each subscription made here is removed in OnClosed; an event added here but not
            // removed there keeps this window reachable from the service object after it closes.
            AppServices
                .BleOrchestrator
                .ConnectionStateChanged += BleOrchestrator_ConnectionStateChanged;

            AppServices
                .TonnageMonitorService
                .ConnectionStateChanged +=
                    TonnageMonitor_ConnectionStateChanged;

            AppServices
                .TonnageMonitorService
                .ReadingReceived +=
                    TonnageMonitor_ReadingReceived;

            AppServices
                .TonnageMonitorService
                .StatusChanged +=
                    TonnageMonitor_StatusChanged;

            AppServices
                .ServiceAuthorization
                .AuthorizationChanged +=
                    ServiceAuthorization_AuthorizationChanged;

            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
        }

        /// <summary>
        /// Fills both status areas as soon as the controls exist, because no service event may
        /// arrive before the user sees the window.
        /// </summary>
        private void MainWindow_Loaded(
            object sender,
            RoutedEventArgs e)
        {
            RefreshStatus();
            RefreshServiceAuthorization();
        }

        private void AutoCellAssignmentButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            var window =
                new AutoCellAssignmentWindow
                {
                    Owner = this
                };

            // ShowDialog blocks until the dialog closes, so the refresh below shows any changes
            // made in it.
            window.ShowDialog();

            RefreshStatus();
        }

        private void BleOrchestrator_ConnectionStateChanged(
            object sender,
            BleConnectionStateEventArgs e)
        {
            // Moves the work onto the window's UI thread, whatever thread raised the event; the
            // event arguments are ignored and the whole summary is read again from the services.
            Dispatcher.BeginInvoke(
                new Action(RefreshStatus));
        }

        private void TonnageMonitor_ConnectionStateChanged(
            object sender,
            ClassicConnectionStateEventArgs e)
        {
            Dispatcher.BeginInvoke(
                new Action(RefreshStatus));
        }

        private void TonnageMonitor_ReadingReceived(
            object sender,
            TonnageReadingEventArgs e)
        {
            Dispatcher.BeginInvoke(
                new Action(RefreshStatus));
        }

        private void TonnageMonitor_StatusChanged(
            object sender,
            TonnageMonitorStatusEventArgs e)
        {
            Dispatcher.BeginInvoke(
                new Action(RefreshStatus));
        }

        /// <summary>
        /// Rebuilds every status text from the services' current state, so repeated or overlapping
        /// calls from several events give the same display for the same state.
        /// </summary>
        private void RefreshStatus()
        {
            int connected =
                AppServices
                    .BleOrchestrator
                    .ConnectedCount;

            // The denominator is fixed at four, whatever number of devices the orchestrator knows
            // about.
            ConnectedCountText.Text =
                connected + " of 4";

            // Lists each assigned corner once, in enum order, leaving out Unassigned.
            string[] assigned =
                AppServices
                    .CornerStore
                    .GetAll()
                    .Values
                    .Where(corner => corner != Models.Corner.Unassigned)
                    .Distinct()
                    .OrderBy(corner => corner)
                    .Select(corner => corner.ToString())
                    .ToArray();

            AssignedCornersText.Text =
                assigned.Length == 0
                    ? "None"
                    : string.Join(", ", assigned);

            if (connected == 0)
            {
                StatusText.Text =
                    "No AutoCells connected.";
            }
            else
            {
                // Pluralizes the count: 1 gives "1 AutoCell connected." and 3 gives "3 AutoCells
                // connected."
                StatusText.Text =
                    connected + " AutoCell" +
                    (connected == 1 ? "" : "s") +
                    " connected.";
            }

            TonnageMonitorService monitor =
                AppServices.TonnageMonitorService;

            if (!monitor.IsConnected)
            {
                TonnageMonitorConnectionText.Text =
                    "Not connected";

                TonnageMonitorProtocolText.Text = "—";
                TonnageMonitorTotalText.Text = "—";
            }
            else
            {
                // Falls back to "Connected" when the monitor reports a null, empty or whitespace
                // device name.
                TonnageMonitorConnectionText.Text =
                    string.IsNullOrWhiteSpace(
                        monitor.ConnectedDeviceName)
                            ? "Connected"
                            : monitor.ConnectedDeviceName;

                switch (monitor.ProtocolType)
                {
                    case TonnageMonitorProtocolType.Rv1:
                        TonnageMonitorProtocolText.Text = "RV1";
                        break;

                    case TonnageMonitorProtocolType.Rv2:
                        TonnageMonitorProtocolText.Text = "RV2";
                        break;

                    // Any protocol value other than Rv1 and Rv2 is shown as still being detected.
                    default:
                        TonnageMonitorProtocolText.Text = "Detecting...";
                        break;
                }

                var reading =
                    monitor.LastReading;

                // With no channel data yet, "Waiting..." appears only while the monitor is
                // polling; otherwise a dash is shown.
                if (reading == null ||
                    reading.Channels == null ||
                    reading.Channels.Length == 0)
                {
                    TonnageMonitorTotalText.Text =
                        monitor.IsPolling
                            ? "Waiting..."
                            : "—";
                }
                else
                {
                    // Clamps the reading's DecimalPoint to 0–4 before it is used in the format
                    // string. With DecimalPoint 2, a channel 0 value of 123.456 shows as "123.46";
                    // a value of 7 is cut to 4, and a negative value is raised to 0.
                    int decimals =
                        Math.Max(
                            0,
                            Math.Min(
                                4,
                                reading.DecimalPoint));

                    // Only channel 0 is shown as the total.
                    TonnageMonitorTotalText.Text =
                        reading.Channels[0].ToString(
                            "F" + decimals);
                }
            }
        }

        private void CalibrationButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            var window =
                new CalibrationHomeWindow
                {
                    Owner = this
                };

            window.ShowDialog();

            RefreshStatus();
        }

        private void TonnageMonitorButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            var window =
                new TonnageMonitorConnectionWindow
                {
                    Owner = this
                };

            window.ShowDialog();

            RefreshStatus();
        }

        private void ServiceAuthorization_AuthorizationChanged(
            object sender,
            EventArgs e)
        {
            Dispatcher.BeginInvoke(
                new Action(RefreshServiceAuthorization));
        }

        /// <summary>
        /// Shows or hides the service-mode banner and switches the login button's label between its
        /// two roles.
        /// </summary>
        private void RefreshServiceAuthorization()
        {
            bool isAuthorized = AppServices.ServiceAuthorization.IsAuthorized;

            ServiceModeText.Visibility = isAuthorized
                ? Visibility.Visible
                : Visibility.Collapsed;

            ServiceLoginButton.Content = isAuthorized
                ? "Exit Service Mode"
                : "Service Login";
        }

        /// <summary>
        /// The button toggles. When already authorized it logs out at once; otherwise it opens the
        /// login dialog. The button label is updated by RefreshServiceAuthorization through
        /// AuthorizationChanged, not here.
        /// </summary>
        private void ServiceLoginButton_Click(object sender, RoutedEventArgs e)
        {
            if (AppServices.ServiceAuthorization.IsAuthorized)
            {
                AppServices.ServiceAuthorization.Logout();
                StatusText.Text = "Service Mode exited.";
                return;
            }

            var window = new ServiceLoginWindow
            {
                Owner = this
            };

            bool? result = window.ShowDialog();

            // A login dialog that returns false or null leaves the status text unchanged.
            if (result == true)
            {
                StatusText.Text = "Service Mode enabled.";
            }
        }

        private void ReportBrandingButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new ReportBrandingWindow
            {
                Owner = this
            };

            window.ShowDialog();
        }

        /// <summary>
        /// Runs after the close has passed through MainWindow_Closing. It unhooks every handler
        /// added in the constructor and ends service mode so that mode does not outlast the window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            AppServices.BleOrchestrator.ConnectionStateChanged -= BleOrchestrator_ConnectionStateChanged;
            AppServices.TonnageMonitorService.ConnectionStateChanged -= TonnageMonitor_ConnectionStateChanged;
            AppServices.TonnageMonitorService.ReadingReceived -= TonnageMonitor_ReadingReceived;
            AppServices.TonnageMonitorService.StatusChanged -= TonnageMonitor_StatusChanged;
            AppServices.ServiceAuthorization.AuthorizationChanged -= ServiceAuthorization_AuthorizationChanged;

            AppServices.ServiceAuthorization.Logout();

            base.OnClosed(e);
        }

        /// <summary>
        /// The first close request is cancelled, then the tonnage monitor and all BLE devices are
        /// disconnected in turn, and a new Close is queued. That second Close finds _allowClose set
        /// and is let through.
        /// </summary>
        private async void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_allowClose)
            {
                return;
            }

            // Cancel must be set before the first await, because WPF acts on the event arguments
            // as soon as the handler yields.
            e.Cancel = true;

            if (_shutdownStarted)
            {
                return;
            }

            _shutdownStarted = true;

            try
            {
                await AppServices.TonnageMonitorService.DisconnectAsync();

                // Disabling the window blocks further clicks while the BLE devices disconnect.
                // This message appears only after the tonnage monitor's disconnect has completed.
                StatusText.Text = "Disconnecting Bluetooth devices...";
                IsEnabled = false;

                // A failing disconnect still lets the window close.
                await AppServices.BleOrchestrator.DisconnectAllAsync();
            }
            catch
            {
            }
            finally
            {
                // Set in finally so the window still closes if either disconnect throws.
                _allowClose = true;

                // Queued at ApplicationIdle so that higher-priority work already waiting in the
                // dispatcher, such as RefreshStatus calls queued by the service handlers, runs
                // before the window closes.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Close();
                }), DispatcherPriority.ApplicationIdle);
            }
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new AboutWindow
            {
                Owner = this
            };

            window.ShowDialog();
        }

        private void ClassicBluetoothTestButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new ClassicBluetoothTestWindow();
            window.Owner = this;
            window.ShowDialog();
        }
    }
}
