/*
 * Shows tonnage monitor readings beside load-cell (AutoCell) readings for one calibration draft
 * and records each pair as a numbered hit. Each side is either typed in or filled from a connected
 * device. Device events are queued onto the UI thread and written through SetText. Manual edits
 * recompute the four-corner total unless that side's override box is checked. UpdateButtonStates
 * re-checks both sides after nearly every change. Hits are kept both in the grid's collection and
 * in the draft, any change to them clears the draft's linearity approval, and recording or redoing
 * hit 1 also requests a monitor signature.
 */
using ForceView.Bluetooth;
using ForceView.Demo;
using ForceView.Models;
using ForceView.Services;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
namespace ForceView {
    public partial class CalibrationCompareWindow : Window {
        /// <summary>
        /// Read on each access rather than cached, so every member sees whatever calibration
        /// AppServices holds at that moment. It can be null, which the Loaded handler and the two
        /// Manual properties check.
        /// </summary>
        private CalibrationDraft Draft => AppServices.CurrentCalibration;
        /// <summary>
        /// True only while SetText is writing a text box. ManualReadingTextChanged returns early
        /// while it is set, so writing a recomputed total does not start another recomputation.
        /// </summary>
        private bool _updatingText;
        /// <summary>
        /// Digits after the decimal point used when formatting monitor values, kept within 0 to 4.
        /// It comes from the device reading's DecimalPoint, or from the most digits typed in any
        /// manual corner box.
        /// </summary>
        private int _monitorDecimalPoint;
        /// <summary>
        /// Same rule for load-cell values. In connected mode it is the largest configured
        /// DecimalPoint among the assigned AutoCells.
        /// </summary>
        private int _loadCellDecimalPoint;
        /// <summary>
        /// Set while CaptureFirstHitSignatureAsync awaits the monitor. It blocks a second capture
        /// and makes UpdateButtonStates disable Record, Clear, Undo and Redo.
        /// </summary>
        private bool _signatureCaptureInProgress;
        /// <summary>
        /// The one open simulator window, or null. Its Closed handler resets this, so the next
        /// button click opens a new window.
        /// </summary>
        private AutoCellSimulationWindow _autoCellSimulationWindow;
        /// <summary>
        /// Set when a close request was cancelled so the simulator could close first. A further
        /// close attempt meanwhile is cancelled without closing the simulator again.
        /// </summary>
        private bool _waitingForSimulatorToClose;
        /// <summary>
        /// Set by the simulator's Closed handler so that the deferred Close passes through the
        /// Closing handler without being cancelled.
        /// </summary>
        private bool _allowCompareClose;

        /// <summary>
        /// When true, Next ends this dialog with DialogResult true and opens no
        /// CompleteCalibrationWindow.
        /// </summary>
        public bool ReturnToCompleteOnNext { get; set; }
        /// <summary>
        /// Both Manual properties are false when Draft is null, so a missing draft is treated as
        /// having connected sources.
        /// </summary>
        private bool MonitorIsManual => Draft != null && Draft.TonnageMonitorReadingSource == CalibrationReadingSource.ManualEntry;
        private bool LoadCellsAreManual => Draft != null && Draft.LoadCellReadingSource == CalibrationReadingSource.ManualEntry;

        /// <summary>
        /// Bound to HitsGrid. Every add, remove, replace or clear made here is also applied to
        /// Draft.HitRecords.
        /// </summary>
        private readonly ObservableCollection<CalibrationHitRecord> _hits = new ObservableCollection<CalibrationHitRecord>();

        /// <summary>
        /// Subscribes to the shared services before the window shows. OnClosed removes the same
        /// three handlers.
        /// </summary>
        public CalibrationCompareWindow() {
            InitializeComponent();

            HitsGrid.ItemsSource = _hits;
            AppServices.TonnageMonitorService.ReadingReceived += Monitor_ReadingReceived;
            AppServices.BleOrchestrator.ForceChanged += BleOrchestrator_ForceChanged;
            AppServices.BleOrchestrator.ConnectionStateChanged += BleOrchestrator_ConnectionStateChanged;
            this.Loaded += CalibrationCompareWindow_Loaded;
            this.Closing += CalibrationCompareWindow_Closing;
        }

        private void CalibrationCompareWindow_Loaded(object sender, RoutedEventArgs e) {
            // Nothing here can work without a draft, so the window warns and closes before any
            // field is filled.
            if (Draft == null) {
                MessageBox.Show(this, "No active calibration session is available.",
                                "Compare Readings", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
                return;
            }

            // Sources are configured before readings are shown. Connected values therefore land in
            // read-only boxes, and manual totals start from the current text.
            RestoreHits();
            ConfigureReadingSources();
            RefreshConnectedReadings();
            
            // The simulator button is shown only when ServiceAuthorization reports the user as
            // authorized.
            SimulatorButton.Visibility = AppServices.ServiceAuthorization.IsAuthorized
                                           ? Visibility.Visible
                                           : Visibility.Collapsed;

            // Enables the buttons once hits and readings are in place, and also writes the first
            // status message.
            UpdateButtonStates();
        }

        /// <summary>
        /// Lets the window close at once unless a simulator window is open. Otherwise the close is
        /// cancelled and the simulator is closed. Its Closed handler then calls Close again later,
        /// with _allowCompareClose set.
        /// </summary>
        private void CalibrationCompareWindow_Closing(object sender, CancelEventArgs e) {
            if (_allowCompareClose)
                return;

            if (_autoCellSimulationWindow == null)
                return;
            e.Cancel = true;
            if (_waitingForSimulatorToClose)
                return;

            _waitingForSimulatorToClose = true;
            // Stops the button from reopening or activating the simulator while it is being
            // closed.
            SimulatorButton.IsEnabled = false;

            _autoCellSimulationWindow.Close();
        }

        /// <summary>
        /// Rebuilds the grid's collection from the draft, so reopening the window shows hits
        /// recorded earlier; null entries are skipped. A missing list is replaced with an empty
        /// one, so later adds can go straight to the draft.
        /// </summary>
        private void RestoreHits() {
            _hits.Clear();

            if (Draft.HitRecords == null) {
                Draft.HitRecords = new System.Collections.Generic.List<CalibrationHitRecord>();
                return;
            }

            foreach (CalibrationHitRecord record in Draft.HitRecords) {
                if (record != null)
                    _hits.Add(record);
            }
        }

        /// <summary>
        /// Sets each side's label, editability and override visibility from the draft's reading
        /// source. Override boxes appear only for manual sources, since connected totals come from
        /// the device.
        /// </summary>
        private void ConfigureReadingSources() {
            MonitorSourceText.Text = MonitorIsManual
                ? "Source: Manual Entry"
                : "Source: Connected Tonnage Monitor";

            LoadCellSourceText.Text = LoadCellsAreManual
                ? "Source: Manual Entry"
                : "Source: Connected AutoCells";

            SetMonitorFieldsEditable(MonitorIsManual);
            SetLoadCellFieldsEditable(LoadCellsAreManual);

            MonitorTotalOverrideCheckBox.Visibility = MonitorIsManual
                ? Visibility.Visible
                : Visibility.Collapsed;

            LoadCellTotalOverrideCheckBox.Visibility = LoadCellsAreManual
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Overrides always start unchecked, so totals begin as computed sums.
            // ApplyTotalEditability then makes the totals read-only and recomputes the manual
            // ones.
            MonitorTotalOverrideCheckBox.IsChecked = false;
            LoadCellTotalOverrideCheckBox.IsChecked = false;
            ApplyTotalEditability();
        }

        /// <summary>
        /// Read-only boxes are also taken out of the tab order, so keyboard users move only through
        /// boxes they can type in.
        /// </summary>
        private void SetMonitorFieldsEditable(bool editable) {
            MonitorLrTextBox.IsReadOnly = !editable;
            MonitorRrTextBox.IsReadOnly = !editable;
            MonitorLfTextBox.IsReadOnly = !editable;
            MonitorRfTextBox.IsReadOnly = !editable;

            MonitorLrTextBox.IsTabStop = editable;
            MonitorRrTextBox.IsTabStop = editable;
            MonitorLfTextBox.IsTabStop = editable;
            MonitorRfTextBox.IsTabStop = editable;
        }

        /// <summary>
        /// Load-cell counterpart of SetMonitorFieldsEditable, with the same tab-order rule.
        /// </summary>
        private void SetLoadCellFieldsEditable(bool editable) {
            LoadCellLrTextBox.IsReadOnly = !editable;
            LoadCellRrTextBox.IsReadOnly = !editable;
            LoadCellLfTextBox.IsReadOnly = !editable;
            LoadCellRfTextBox.IsReadOnly = !editable;

            LoadCellLrTextBox.IsTabStop = editable;
            LoadCellRrTextBox.IsTabStop = editable;
            LoadCellLfTextBox.IsTabStop = editable;
            LoadCellRfTextBox.IsTabStop = editable;
        }

        /// <summary>
        /// A total box is editable only when its side is manual and its override is checked. For a
        /// manual side without the override, the total is recomputed at once, so it matches the
        /// corners again after the override is turned off.
        /// </summary>
        private void ApplyTotalEditability() {
            bool monitorTotalEditable =
                MonitorIsManual && MonitorTotalOverrideCheckBox.IsChecked == true;

            bool loadCellTotalEditable =
                LoadCellsAreManual && LoadCellTotalOverrideCheckBox.IsChecked == true;

            MonitorTotalTextBox.IsReadOnly = !monitorTotalEditable;
            MonitorTotalTextBox.IsTabStop = monitorTotalEditable;

            LoadCellTotalTextBox.IsReadOnly = !loadCellTotalEditable;
            LoadCellTotalTextBox.IsTabStop = loadCellTotalEditable;

            if (MonitorIsManual && !monitorTotalEditable)
                RecalculateMonitorTotal();

            if (LoadCellsAreManual && !loadCellTotalEditable)
                RecalculateLoadCellTotal();
        }

        /// <summary>
        /// Ignores changes raised before the window is loaded, when the Draft-dependent setup has
        /// not yet run.
        /// </summary>
        private void ManualTotalOverrideChanged(object sender, RoutedEventArgs e) {
            if (!IsLoaded)
                return;

            ApplyTotalEditability();
            UpdateButtonStates();
        }

        /// <summary>
        /// Reacts only to typed changes, because writes made through SetText are filtered out by
        /// _updatingText. Both sides are recomputed whichever box changed, and then the button
        /// states are refreshed.
        /// </summary>
        private void ManualReadingTextChanged(object sender, TextChangedEventArgs e) {
            if (_updatingText || !IsLoaded)
                return;

            if (MonitorIsManual && MonitorTotalOverrideCheckBox.IsChecked != true)
                RecalculateMonitorTotal();

            if (LoadCellsAreManual && LoadCellTotalOverrideCheckBox.IsChecked != true)
                RecalculateLoadCellTotal();

            UpdateButtonStates();
        }

        /// <summary>
        /// Sums the four monitor corners into the total box. If any corner is blank or not a
        /// number, the total is blanked, which keeps Record disabled. Example: 10.5, 12, 11.25 and
        /// 9 give 2 decimal places and a total of 42.75.
        /// </summary>
        private void RecalculateMonitorTotal() {
            if (!TryReadValue(MonitorLrTextBox, out double lr)
                || !TryReadValue(MonitorRrTextBox, out double rr)
                || !TryReadValue(MonitorLfTextBox, out double lf)
                || !TryReadValue(MonitorRfTextBox, out double rf)) {
                SetText(MonitorTotalTextBox, string.Empty);
                return;
            }

            // Precision follows the most decimals typed in any corner, so the sum never shows
            // fewer digits than its inputs.
            _monitorDecimalPoint = GetManualDecimalPoint(
                MonitorLrTextBox,
                MonitorRrTextBox,
                MonitorLfTextBox,
                MonitorRfTextBox);

            double total = lr + rr + lf + rf;
            SetText(MonitorTotalTextBox, FormatValue(total, _monitorDecimalPoint));
        }

        /// <summary>
        /// Load-cell counterpart of RecalculateMonitorTotal, with the same blanking and precision
        /// rules.
        /// </summary>
        private void RecalculateLoadCellTotal() {
            if (!TryReadValue(LoadCellLrTextBox, out double lr)
                || !TryReadValue(LoadCellRrTextBox, out double rr)
                || !TryReadValue(LoadCellLfTextBox, out double lf)
                || !TryReadValue(LoadCellRfTextBox, out double rf)) {
                SetText(LoadCellTotalTextBox, string.Empty);
                return;
            }

            _loadCellDecimalPoint = GetManualDecimalPoint(
                LoadCellLrTextBox,
                LoadCellRrTextBox,
                LoadCellLfTextBox,
                LoadCellRfTextBox);

            double total = lr + rr + lf + rf;
            SetText(LoadCellTotalTextBox, FormatValue(total, _loadCellDecimalPoint));
        }

        /// <summary>
        /// Ignored for a manual monitor, so device readings never overwrite typed values.
        /// BeginInvoke queues the update onto the window's thread, which is the only thread allowed
        /// to touch the text boxes.
        /// </summary>
        private void Monitor_ReadingReceived(object sender, TonnageReadingEventArgs e) {
            if (MonitorIsManual)
                return;

            Dispatcher.BeginInvoke(new Action(() => {
                DisplayMonitorReading(e.Reading);
                UpdateButtonStates();
            }));
        }

        private void DisplayMonitorReading(TonnageMonitorReading reading) {
            // A reading needs at least five channels: index 0 is the total, and 1 to 4 are LR, RR,
            // LF and RF. Anything less blanks every monitor box.
            if (reading == null || reading.Channels == null || reading.Channels.Length < 5) {
                ClearMonitorFields();
                return;
            }

            // Clamps the device's decimal point to 0..4 before building a format such as F2. For
            // example, 6 becomes 4 and -1 becomes 0.
            int normalized = Math.Max(0, Math.Min(4, reading.DecimalPoint));
            _monitorDecimalPoint = normalized;
            string format = "F" + normalized;

            SetText(MonitorTotalTextBox, reading.Channels[0].ToString(format, CultureInfo.CurrentCulture));
            SetText(MonitorLrTextBox, reading.Channels[1].ToString(format, CultureInfo.CurrentCulture));
            SetText(MonitorRrTextBox, reading.Channels[2].ToString(format, CultureInfo.CurrentCulture));
            SetText(MonitorLfTextBox, reading.Channels[3].ToString(format, CultureInfo.CurrentCulture));
            SetText(MonitorRfTextBox, reading.Channels[4].ToString(format, CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// Any force update refreshes all four corners and the total, not only the cell that
        /// changed.
        /// </summary>
        private void BleOrchestrator_ForceChanged(object sender, BleForceChangedEventArgs e) {
            if (LoadCellsAreManual)
                return;

            Dispatcher.BeginInvoke(new Action(() => {
                RefreshConnectedLoadCellReadings();
                UpdateButtonStates();
            }));
        }

        /// <summary>
        /// A connection change can make a corner unavailable, so the boxes are refreshed to blank
        /// it.
        /// </summary>
        private void BleOrchestrator_ConnectionStateChanged(object sender, BleConnectionStateEventArgs e) {
            if (LoadCellsAreManual)
                return;

            Dispatcher.BeginInvoke(new Action(() => {
                RefreshConnectedLoadCellReadings();
                UpdateButtonStates();
            }));
        }

        /// <summary>
        /// Loads the latest known values when the window opens, so connected boxes are not empty
        /// while waiting for the next event.
        /// </summary>
        private void RefreshConnectedReadings() {
            if (!MonitorIsManual)
                DisplayMonitorReading(AppServices.TonnageMonitorService.LastReading);

            if (!LoadCellsAreManual)
                RefreshConnectedLoadCellReadings();
        }

        /// <summary>
        /// Each corner shows its force, or stays blank if unavailable. The total appears only when
        /// all four corners are available. Example: LR 25.1, RR 24.8, LF 25.0 and RF 24.9 at 1
        /// decimal give 99.8, while one missing corner blanks the total.
        /// </summary>
        private void RefreshConnectedLoadCellReadings() {
            bool lrOk = TryGetAutoCellForce(Corner.LR, out double lr);
            bool rrOk = TryGetAutoCellForce(Corner.RR, out double rr);
            bool lfOk = TryGetAutoCellForce(Corner.LF, out double lf);
            bool rfOk = TryGetAutoCellForce(Corner.RF, out double rf);

            _loadCellDecimalPoint = GetConnectedLoadCellDecimalPoint();

            SetText(LoadCellLrTextBox, lrOk ? FormatValue(lr, _loadCellDecimalPoint) : string.Empty);
            SetText(LoadCellRrTextBox, rrOk ? FormatValue(rr, _loadCellDecimalPoint) : string.Empty);
            SetText(LoadCellLfTextBox, lfOk ? FormatValue(lf, _loadCellDecimalPoint) : string.Empty);
            SetText(LoadCellRfTextBox, rfOk ? FormatValue(rf, _loadCellDecimalPoint) : string.Empty);

            if (lrOk && rrOk && lfOk && rfOk)
                SetText(LoadCellTotalTextBox, FormatValue(lr + rr + lf + rf, _loadCellDecimalPoint));
            else
                SetText(LoadCellTotalTextBox, string.Empty);
        }

        /// <summary>
        /// Takes the highest configured decimal point among corners that have an assigned address
        /// and a client with a config, each value clamped to 0..4. With no such corner it returns
        /// 0.
        /// </summary>
        private static int GetConnectedLoadCellDecimalPoint() {
            int decimalPoint = 0;

            foreach (Corner corner in new[] { Corner.LR, Corner.RR, Corner.LF, Corner.RF }) {
                ulong? address = AppServices.CornerStore.GetAddressFor(corner);
                if (!address.HasValue)
                    continue;

                BlePeripheralClient client = AppServices.BleOrchestrator.GetClient(address.Value);
                if (client == null || client.Config == null)
                    continue;

                int configDecimalPoint = Math.Max(0, Math.Min(4, client.Config.DecimalPoint));
                decimalPoint = Math.Max(decimalPoint, configDecimalPoint);
            }

            return decimalPoint;
        }

        /// <summary>
        /// Counts the decimals in each box, takes the largest and caps it at 4; null boxes are
        /// skipped. Example: "12.5", "3.25" and "4" give 2.
        /// </summary>
        private static int GetManualDecimalPoint(params TextBox[] textBoxes) {
            int decimalPoint = 0;

            if (textBoxes == null)
                return decimalPoint;

            foreach (TextBox textBox in textBoxes) {
                if (textBox == null)
                    continue;

                int count = CountDecimalPlaces(textBox.Text);
                decimalPoint = Math.Max(decimalPoint, count);
            }

            return Math.Min(decimalPoint, 4);
        }

        /// <summary>
        /// Counts every character after the last decimal separator of the current culture. With a
        /// '.' separator, "3.250" gives 3 and "40" gives 0.
        /// </summary>
        private static int CountDecimalPlaces(string text) {
            if (string.IsNullOrWhiteSpace(text))
                return 0;

            string sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            int dot = text.LastIndexOf(sep, StringComparison.CurrentCulture);
            if (dot < 0)
                return 0;

            int afterDot = text.Length - dot - sep.Length;
            return Math.Max(0, afterDot);
        }

        /// <summary>
        /// Succeeds only for a corner with an assigned address whose client exists, is connected
        /// and holds a reading that is not NaN. Otherwise tons stays 0 and the method returns
        /// false.
        /// </summary>
        private static bool TryGetAutoCellForce(Corner corner, out double tons) {
            tons = 0;

            ulong? address = AppServices.CornerStore.GetAddressFor(corner);
            if (!address.HasValue)
                return false;

            BlePeripheralClient client = AppServices.BleOrchestrator.GetClient(address.Value);
            if (client == null || !client.IsConnected || float.IsNaN(client.LastForceTons))
                return false;

            tons = client.LastForceTons;
            return true;
        }

        /// <summary>
        /// A second click brings the existing simulator to the front, restoring it if minimized,
        /// instead of opening another.
        /// </summary>
        private void SimulatorButton_Click(object sender, RoutedEventArgs e) {
            if (_autoCellSimulationWindow != null) {
                if (_autoCellSimulationWindow.WindowState == WindowState.Minimized)
                    _autoCellSimulationWindow.WindowState = WindowState.Normal;

                _autoCellSimulationWindow.Activate();
                return;
            }

            // Setting Owner keeps the simulator above this window and ties it to this window's
            // lifetime in WPF.
            _autoCellSimulationWindow = new AutoCellSimulationWindow {
                Owner = this
            };

            _autoCellSimulationWindow.Closed += AutoCellSimulationWindow_Closed;
            _autoCellSimulationWindow.Show();
        }

        /// <summary>
        /// Detaches the handler and forgets the window, so the next click opens a fresh one. If
        /// this window's own close was waiting, Close is retried at ApplicationIdle priority, after
        /// the simulator has finished closing, and the flag lets it through.
        /// </summary>
        private void AutoCellSimulationWindow_Closed(object sender, EventArgs e) {
            if (_autoCellSimulationWindow != null) {
                _autoCellSimulationWindow.Closed -= AutoCellSimulationWindow_Closed;
                _autoCellSimulationWindow = null;
            }

            if (_waitingForSimulatorToClose) {
                _allowCompareClose = true;

                Dispatcher.BeginInvoke(new Action(() => {
                    Close();
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// After confirmation, removes the most recent hit from both lists. Removing the last
        /// remaining hit also clears the signature, since that signature was taken after hit 1.
        /// </summary>
        private void UndoLastButton_Click(object sender, RoutedEventArgs e) {
            if (_hits.Count == 0)
                return;
            CalibrationHitRecord last = _hits[_hits.Count - 1];
            MessageBoxResult result = MessageBox.Show(
                this,
                "Remove Hit " + last.HitNumber + "?",
                "Undo Last Hit",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            _hits.RemoveAt(_hits.Count - 1);

            if (Draft.HitRecords != null && Draft.HitRecords.Count > 0)
                Draft.HitRecords.RemoveAt(Draft.HitRecords.Count - 1);

            if (_hits.Count == 0)
                ClearTonnageSignature();

            // UpdateButtonStates overwrites StatusText, so the removal message is written after
            // it.
            UpdateButtonStates();
            StatusText.Text = "Hit " + last.HitNumber + " removed.";

            // Any change to the recorded hits withdraws an earlier linearity approval.
            Draft.LinearityApproved = false;
        }

        /// <summary>
        /// Replaces the selected hit with the current readings, keeping its number and its position
        /// in both lists.
        /// </summary>
        private async void RedoHitButton_Click(object sender, RoutedEventArgs e) {
            CalibrationHitRecord selected = HitsGrid.SelectedItem as CalibrationHitRecord;
            if (selected == null)
                return;

            if (!TryCreateMonitorSnapshot(out CalibrationReadingSnapshot monitorSnapshot)
                || !TryCreateLoadCellSnapshot(out CalibrationReadingSnapshot loadCellSnapshot)) {
                MessageBox.Show(this, "Enter or receive valid values for both reading sources.",
                                "Redo Hit", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            MessageBoxResult result = MessageBox.Show(
                this,
                "Replace Hit " + selected.HitNumber + " with the current readings?",
                "Redo Hit",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            // The position is looked up after the confirmation dialog. If the hit is no longer in
            // the list, the redo is dropped.
            int index = _hits.IndexOf(selected);
            if (index < 0)
                return;

            var replacement = new CalibrationHitRecord {
                HitNumber = selected.HitNumber,
                TonnageMonitor = monitorSnapshot,
                LoadCells = loadCellSnapshot,
                RecordedAt = DateTime.Now
            };

            _hits[index] = replacement;

            if (Draft.HitRecords != null && index < Draft.HitRecords.Count)
                Draft.HitRecords[index] = replacement;

            HitsGrid.SelectedItem = replacement;
            HitsGrid.ScrollIntoView(replacement);

            StatusText.Text = "Hit " + replacement.HitNumber + " replaced.";

            // Redoing hit 1 clears the old signature first, because the capture method keeps any
            // signature that already holds data.
            if (replacement.HitNumber == 1) {
                ClearTonnageSignature();
                await CaptureFirstHitSignatureAsync();
            }

            // Saves and restores the status text so UpdateButtonStates does not overwrite the
            // replacement or capture message.
            string status = StatusText.Text;
            UpdateButtonStates();
            StatusText.Text = status;

            Draft.LinearityApproved = false;
        }

        /// <summary>
        /// Creates an empty signature if none exists; otherwise clears the existing object in
        /// place.
        /// </summary>
        private void ClearTonnageSignature() {
            if (Draft == null)
                return;

            if (Draft.TonnageSignatureInfo == null)
                Draft.TonnageSignatureInfo = new TonnageSignatureInfo();
            else
                Draft.TonnageSignatureInfo.Clear();
        }

        /// <summary>
        /// Appends a new hit numbered one above the current count. For example, with two hits
        /// recorded the new one becomes Hit 3, which enables Next.
        /// </summary>
        private async void RecordHitButton_Click(object sender, RoutedEventArgs e) {
            if (!TryCreateMonitorSnapshot(out CalibrationReadingSnapshot monitorSnapshot)
                || !TryCreateLoadCellSnapshot(out CalibrationReadingSnapshot loadCellSnapshot)) {
                MessageBox.Show(this, "Enter or receive valid values for both reading sources.",
                                "Record Hit", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var record = new CalibrationHitRecord {
                HitNumber = _hits.Count + 1,
                TonnageMonitor = monitorSnapshot,
                LoadCells = loadCellSnapshot,
                RecordedAt = DateTime.Now
            };

            _hits.Add(record);

            if (Draft.HitRecords == null)
                Draft.HitRecords = new System.Collections.Generic.List<CalibrationHitRecord>();

            Draft.HitRecords.Add(record);
            UpdateButtonStates();
            NextButton.IsEnabled = _hits.Count >= 3;
            StatusText.Text = "Hit " + record.HitNumber + " recorded.";
            HitsGrid.ScrollIntoView(record);

            // Only hit 1 triggers signature capture. The capture is awaited, so the approval reset
            // happens after it ends.
            if (record.HitNumber == 1)
                await CaptureFirstHitSignatureAsync();

            Draft.LinearityApproved = false;
        }

        /// <summary>
        /// Captures the monitor's signature after hit 1. It skips, with a status message, when the
        /// monitor is manual, not connected, not using the Rv1 or Rv2 protocol, or already holds
        /// signature data. While it runs, _signatureCaptureInProgress stops re-entry, and
        /// UpdateButtonStates keeps Record, Clear, Undo and Redo disabled.
        /// </summary>
        private async Task CaptureFirstHitSignatureAsync() {

            if (_signatureCaptureInProgress || Draft == null)
                return;

            if (MonitorIsManual) {
                StatusText.Text = "Hit 1 recorded. Signature capture was skipped because " +
                                  "the tonnage monitor source is manual.";
                return;
            }

            TonnageMonitorService monitorService = AppServices.TonnageMonitorService;
            if (!monitorService.IsConnected) {
                StatusText.Text = "Hit 1 recorded, but the tonnage monitor is not connected " +
                                  "for signature capture.";
                return;
            }

            TonnageMonitorProtocolType protocol = monitorService.ProtocolType;
            if (protocol != TonnageMonitorProtocolType.Rv1 && protocol != TonnageMonitorProtocolType.Rv2) {
                StatusText.Text = "Hit 1 recorded, but no supported monitor protocol is available " +
                                  "for signature capture.";
                return;
            }

            // An existing signature is kept, so any caller that wants a new one must clear it
            // first.
            if (Draft.TonnageSignatureInfo != null && Draft.TonnageSignatureInfo.HasData()) {
                StatusText.Text = "Hit 1 recorded. The existing tonnage signature was retained.";
                return;
            }

            _signatureCaptureInProgress = true;
            RecordHitButton.IsEnabled = false;
            StatusText.Text = "Hit 1 recorded. Requesting " + protocol + " tonnage signature...";

            try {
                // The draft's signature is replaced only when the capture returns. If it throws,
                // the draft keeps what it had.
                TonnageSignatureInfo signature = await monitorService.CaptureSignatureAsync();
                Draft.TonnageSignatureInfo = signature;
                StatusText.Text = "Hit 1 recorded. " + protocol + " tonnage signature captured.";
            }
            catch (Exception ex) {
                StatusText.Text = "Hit 1 recorded, but signature capture failed.";

                MessageBox.Show(
                    this,
                    "The calibration hit was recorded, but the tonnage signature could not be retrieved.\n\n" +
                    ex.Message,
                    "Signature Capture",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally {
                // Runs on success and on failure, so the record, clear, undo and redo buttons are
                // always re-evaluated once capture ends. The capture outcome stays on screen.
                _signatureCaptureInProgress = false;
                string status = StatusText.Text;
                UpdateButtonStates();
                StatusText.Text = status;
            }
        }

        /// <summary>
        /// Reads the total and all four corners, and fails if any box is blank or cannot be parsed.
        /// On success the snapshot records the draft's current source and the current time.
        /// </summary>
        private bool TryCreateMonitorSnapshot(out CalibrationReadingSnapshot snapshot) {
            snapshot = null;

            if (!TryReadChannels(
                MonitorTotalTextBox,
                MonitorLrTextBox,
                MonitorRrTextBox,
                MonitorLfTextBox,
                MonitorRfTextBox,
                out double[] values))
                return false;

            snapshot = new CalibrationReadingSnapshot {
                Source = Draft.TonnageMonitorReadingSource,
                Timestamp = DateTime.Now
            };

            CopyChannels(values, snapshot.Channels);
            return true;
        }

        private bool TryCreateLoadCellSnapshot(out CalibrationReadingSnapshot snapshot) {
            snapshot = null;

            if (!TryReadChannels(
                LoadCellTotalTextBox,
                LoadCellLrTextBox,
                LoadCellRrTextBox,
                LoadCellLfTextBox,
                LoadCellRfTextBox,
                out double[] values))
                return false;

            snapshot = new CalibrationReadingSnapshot {
                Source = Draft.LoadCellReadingSource,
                Timestamp = DateTime.Now
            };

            CopyChannels(values, snapshot.Channels);
            return true;
        }

        /// <summary>
        /// Reads in the order total, LR, RR, LF, RF and stops at the first failure. values is
        /// always a five-element array, and entries after a failure stay 0.
        /// </summary>
        private static bool TryReadChannels(
            TextBox total,
            TextBox lr,
            TextBox rr,
            TextBox lf,
            TextBox rf,
            out double[] values) {
            values = new double[5];

            return TryReadValue(total, out values[0])
                && TryReadValue(lr, out values[1])
                && TryReadValue(rr, out values[2])
                && TryReadValue(lf, out values[3])
                && TryReadValue(rf, out values[4]);
        }

        /// <summary>
        /// Parses in the current culture with NumberStyles.Float, which accepts a sign, a decimal
        /// point, an exponent and surrounding white space but not group separators. So "1,250.5"
        /// fails under a culture that uses commas for grouping.
        /// </summary>
        private static bool TryReadValue(TextBox textBox, out double value) {
            value = 0;

            if (textBox == null || string.IsNullOrWhiteSpace(textBox.Text))
                return false;

            return double.TryParse(
                textBox.Text,
                NumberStyles.Float,
                CultureInfo.CurrentCulture,
                out value);
        }

        /// <summary>
        /// A side counts as valid when all five of its boxes parse; the total is not checked
        /// against the sum, so an overridden total still counts. This method also writes a generic
        /// ready or waiting status, so callers with their own message save and restore it around
        /// the call.
        /// </summary>
        private void UpdateButtonStates() {
            bool monitorValid = TryReadChannels(
                MonitorTotalTextBox,
                MonitorLrTextBox,
                MonitorRrTextBox,
                MonitorLfTextBox,
                MonitorRfTextBox,
                out _);

            bool loadCellsValid = TryReadChannels(
                LoadCellTotalTextBox,
                LoadCellLrTextBox,
                LoadCellRrTextBox,
                LoadCellLfTextBox,
                LoadCellRfTextBox,
                out _);

            RecordHitButton.IsEnabled = monitorValid && loadCellsValid && !_signatureCaptureInProgress;
            ClearButton.IsEnabled = _hits.Count > 0 && !_signatureCaptureInProgress;
            UndoLastButton.IsEnabled = _hits.Count > 0 && !_signatureCaptureInProgress;
            RedoHitButton.IsEnabled =
                HitsGrid.SelectedItem != null &&
                monitorValid &&
                loadCellsValid &&
                !_signatureCaptureInProgress;
            NextButton.IsEnabled = _hits.Count >= 3;

            if (RecordHitButton.IsEnabled) {
                StatusText.Text = "Readings are ready to record.";
            } else {
                StatusText.Text = "Waiting for valid readings.";
            }

            TonnageMonitorService monitor = AppServices.TonnageMonitorService;
            // PPT is offered only for a monitor that is not manual, is connected and reports PPT
            // support.
            PptButton.Visibility = !MonitorIsManual && monitor != null
                                    && monitor.IsConnected && monitor.SupportsPpt
                                        ? Visibility.Visible
                                        : Visibility.Collapsed;

            BleOrchestrator ble = AppServices.BleOrchestrator;
            // Reconnect appears only for non-manual load cells, and only while the orchestrator
            // reports disconnected AutoCells it wants connected.
            ReconnectAutoCellsButton.Visibility =
                !LoadCellsAreManual && ble != null && ble.HasDisconnectedDesiredAutoCells
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        /// <summary>
        /// After confirmation, clears both lists and the signature.
        /// </summary>
        private void ClearButton_Click(object sender, RoutedEventArgs e) {
            if (_hits.Count == 0)
                return;

            MessageBoxResult result = MessageBox.Show(
                this,
                "Clear all recorded hits?",
                "Clear Hits",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            _hits.Clear();

            if (Draft.HitRecords != null)
                Draft.HitRecords.Clear();

            ClearTonnageSignature();

            NextButton.IsEnabled = false;
            UpdateButtonStates();
            StatusText.Text = "Recorded hits cleared.";

            Draft.LinearityApproved = false;
        }

        /// <summary>
        /// Rechecks the three-hit minimum against the draft's own list before moving on.
        /// </summary>
        private void NextButton_Click(object sender, RoutedEventArgs e) {
            if (Draft == null || Draft.HitRecords == null || Draft.HitRecords.Count < 3) {
                MessageBox.Show(this, "Record at least three hits before continuing.",
                                "Compare Readings", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Setting DialogResult requires this window to have been opened with ShowDialog.
            if (ReturnToCompleteOnNext) {
                DialogResult = true;
                Close();
                return;
            }

            var next = new CompleteCalibrationWindow {
                Owner = this,
                CompareWindowIsOpen = true
            };

            // Opens the completion step as a modal window over this one. Only a true result closes
            // this window, passing true on to its own caller, so cancelling there returns here
            // with the hits intact.
            bool? result = next.ShowDialog();

            if (result == true) {
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Does nothing for manual load cells. If no AutoCell is disconnected any more, it only
        /// refreshes the buttons.
        /// </summary>
        private async void ReconnectAutoCellsButton_Click(object sender, RoutedEventArgs e) {
            BleOrchestrator ble = AppServices.BleOrchestrator;
            if (ble == null || LoadCellsAreManual)
                return;

            if (!ble.HasDisconnectedDesiredAutoCells) {
                UpdateButtonStates();
                return;
            }

            // Disabled during the attempt to block repeated clicks, and re-enabled in finally.
            ReconnectAutoCellsButton.IsEnabled = false;

            try {
                StatusText.Text = "Attempting to reconnect disconnected AutoCells...";

                int reconnected = await ble.ReconnectDisconnectedAutoCellsAsync();
                RefreshConnectedLoadCellReadings();
                UpdateButtonStates();

                // The message depends on the outcome: all cells back; some back, for example 2
                // reconnected with one still down gives "2 AutoCells reconnected."; none back
                // while a background attempt is still running; or none back at all.
                if (!ble.HasDisconnectedDesiredAutoCells) {
                    StatusText.Text = reconnected == 1
                        ? "AutoCell reconnected successfully."
                        : "AutoCells reconnected successfully.";
                } else if (reconnected > 0) {
                    StatusText.Text = reconnected + " AutoCell" + (reconnected == 1 ? string.Empty : "s") +
                                      " reconnected. One or more AutoCells are still disconnected.";
                } else if (ble.HasReconnectInProgress) {
                    StatusText.Text = "Automatic AutoCell reconnection is still in progress.";
                } else {
                    StatusText.Text = "The disconnected AutoCell could not be reconnected. Check its power and try again.";
                }
            } catch (Exception ex) {
                StatusText.Text = "Unable to reconnect the AutoCells.";

                MessageBox.Show(
                    this,
                    "Unable to reconnect the AutoCells.\n\n" + ex.Message,
                    "Reconnect AutoCells",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            } finally {
                ReconnectAutoCellsButton.IsEnabled = true;
                string status = StatusText.Text;
                UpdateButtonStates();
                StatusText.Text = status;
            }
        }

        /// <summary>
        /// Used when a monitor reading is missing or has too few channels.
        /// </summary>
        private void ClearMonitorFields() {
            SetText(MonitorTotalTextBox, string.Empty);
            SetText(MonitorLrTextBox, string.Empty);
            SetText(MonitorRrTextBox, string.Empty);
            SetText(MonitorLfTextBox, string.Empty);
            SetText(MonitorRfTextBox, string.Empty);
        }

        /// <summary>
        /// Every programmatic write goes through here so _updatingText is set during it, and
        /// finally clears the flag even if the assignment throws. A null value becomes empty text.
        /// </summary>
        private void SetText(TextBox textBox, string value) {
            _updatingText = true;
            try {
                textBox.Text = value ?? string.Empty;
            } finally {
                _updatingText = false;
            }
        }

        /// <summary>
        /// Clamps precision to 0..4 and formats in the current culture. For example, 42.746 with 2
        /// decimals gives "42.75" in a culture that uses '.'.
        /// </summary>
        private static string FormatValue(double value, int decimalPoint) {
            decimalPoint = Math.Max(0, Math.Min(4, decimalPoint));
            return value.ToString("F" + decimalPoint, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Copies only as many values as both arrays hold; a null array means nothing is copied.
        /// </summary>
        private static void CopyChannels(double[] source, double[] destination) {
            if (source == null || destination == null)
                return;

            int count = Math.Min(source.Length, destination.Length);
            for (int i = 0; i < count; i++)
                destination[i] = source[i];
        }

        /// <summary>
        /// The selection decides whether Redo is enabled.
        /// </summary>
        private void HitsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            UpdateButtonStates();
        }

        /// <summary>
        /// Removes the service handlers added in the constructor, so the long-lived services stop
        /// calling into this closed window.
        /// </summary>
        protected override void OnClosed(EventArgs e) {
            AppServices.TonnageMonitorService.ReadingReceived -= Monitor_ReadingReceived;
            AppServices.BleOrchestrator.ForceChanged -= BleOrchestrator_ForceChanged;
            AppServices.BleOrchestrator.ConnectionStateChanged -= BleOrchestrator_ConnectionStateChanged;
            this.Closing -= CalibrationCompareWindow_Closing;
            base.OnClosed(e);
        }

        /// <summary>
        /// Needs a monitor that supports PPT and the four load-cell corner values, but not the
        /// total. It then shows the adjustment window as a modal dialog.
        /// </summary>
        private void PptButton_Click(object sender, RoutedEventArgs e) {
            var monitor = AppServices.TonnageMonitorService;
            if (monitor == null || !monitor.SupportsPpt) {
                MessageBox.Show(this, "PPT adjustment is not available for the connected monitor.",
                                "View / Adjust PPT", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!TryReadValue(LoadCellLrTextBox, out double lr)
                || !TryReadValue(LoadCellRrTextBox, out double rr)
                || !TryReadValue(LoadCellLfTextBox, out double lf)
                || !TryReadValue(LoadCellRfTextBox, out double rf)) {
                MessageBox.Show(this, "Enter or receive valid load-cell values for all four corners.",
                                "View / Adjust PPT", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var win = new AdjustPptWindow(lr, rr, lf, rf) { Owner = this };
            win.ShowDialog();
        }
    }
}
