/*
 * Edits the four tonnage-sensor entries of the current calibration draft in a grid and writes them
 * back on Save. On load it copies the draft's TonnageSensorsInfo into four TonnageSensorRow
 * objects. If that section was never completed, it also tries to fill empty fields from an RV2
 * tonnage monitor's PPT values and the draft's Hit 1 record. Each row's Deviation compares its
 * starting tonnage with the Hit 1 monitor channel for its corner, and is recomputed when Location
 * or StartingTonnage changes or a cell edit ends. Save copies the rows, gain mode and comments
 * back into the draft and marks the section completed, which also stops auto-fill on later
 * openings.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ForceView.Bluetooth;
using ForceView.Models;
using ForceView.Services;

namespace ForceView
{
    public partial class TonnageSensorsWindow : Window
    {
        /// <summary>
        /// Read from AppServices on every access, so every method sees the session's current draft;
        /// it is null when no calibration session is active.
        /// </summary>
        private CalibrationDraft Draft
        {
            get { return AppServices.CurrentCalibration; }
        }

        /// <summary>
        /// Holds four rows in sensor order once LoadDraftIntoRows has run. SaveButton_Click indexes
        /// them 0–3, and OnClosed unhooks their handlers.
        /// </summary>
        private readonly ObservableCollection<TonnageSensorRow> _rows =
            new ObservableCollection<TonnageSensorRow>();

        public TonnageSensorsWindow()
        {
            InitializeComponent();

            SensorsGrid.ItemsSource = _rows;

            Loaded += TonnageSensorsWindow_Loaded;
        }

        private async void TonnageSensorsWindow_Loaded(
            object sender,
            RoutedEventArgs e)
        {
            // Without a draft there is nothing to load or save into, so the window closes before
            // any rows are created.
            if (Draft == null)
            {
                MessageBox.Show(
                    this,
                    "No active calibration session is available.",
                    "Tonnage Sensors",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                Close();
                return;
            }

            EnsureDraftModel();
            LoadDraftIntoRows();

            // Set before auto-fill, so an auto-fill outcome replaces it and stays on screen.
            StatusText.Text =
                "Starting Tonnage is the monitor reading before calibration. Deviation is calculated against Hit 1.";

            // Auto-fill runs only for a section that was never saved, and it only fills empty
            // fields, so values loaded from the draft are kept.
            if (!Draft.TonnageSensorsInfo.Completed)
            {
                await AutoFillRv2CalibrationValuesAsync();
            }

            // Runs once at the end, after auto-fill, so every row gets a Deviation even though no
            // row property has changed yet.
            RecalculateAllDeviations();
        }

        /// <summary>
        /// Creates a TonnageSensorsInfo if none exists. It also replaces the existing one with a
        /// fresh object when Sensors is null or not exactly four long, and that replacement
        /// discards the old object's GainMode, Comments and Completed values as well.
        /// </summary>
        private void EnsureDraftModel()
        {
            if (Draft.TonnageSensorsInfo == null)
            {
                Draft.TonnageSensorsInfo =
                    new TonnageSensorsInfo();
            }

            if (Draft.TonnageSensorsInfo.Sensors == null ||
                Draft.TonnageSensorsInfo.Sensors.Length != 4)
            {
                Draft.TonnageSensorsInfo =
                    new TonnageSensorsInfo();
            }
        }

        private void LoadDraftIntoRows()
        {
            _rows.Clear();

            TonnageSensorsInfo draft =
                Draft.TonnageSensorsInfo;

            // A missing gain mode selects V-DC. This selection can raise
            // GainModeComboBox_SelectionChanged, whose status text is then overwritten by the load
            // handler.
            SelectGainMode(
                string.IsNullOrWhiteSpace(draft.GainMode)
                    ? "V-DC"
                    : draft.GainMode);

            for (int i = 0; i < 4; i++)
            {
                TonnageSensorEntry entry =
                    draft.Sensors[i];

                // A null slot gets a new entry whose corner comes from its position (0 LR, 1 RR, 2
                // LF, 3 RF); it reaches the draft only when Save is clicked.
                if (entry == null)
                {
                    entry = new TonnageSensorEntry();
                    entry.Location = GetDefaultCorner(i);
                }

                string startingTonnageOverride =
                    entry.StartingTonnage;

                var row = new TonnageSensorRow
                {
                    SensorNumber = i + 1,
                    Location = entry.Location,
                    Ratio = entry.Ratio,
                    Filter = entry.Filter,
                    PointsPerTon =
                        entry.PointsPerTon,
                    BalanceResistor =
                        entry.BalanceResistor,
                    GainValue = entry.GainValue,
                    PeakVoltage =
                        entry.PeakVoltage,
                    StartingTonnage = startingTonnageOverride
                };

                // Each row is watched so that changing its corner or starting tonnage recalculates
                // only that row; the handler is removed in OnClosed.
                row.PropertyChanged += Row_PropertyChanged;

                _rows.Add(row);
            }

            CommentsTextBox.Text =
                draft.Comments ?? string.Empty;
        }

        private void Row_PropertyChanged(
            object sender,
            PropertyChangedEventArgs e)
        {
            var row = sender as TonnageSensorRow;
            if (row == null)
            {
                return;
            }

            if (e.PropertyName == "Location")
            {
                RecalculateDeviation(row);
                return;
            }

            if (e.PropertyName == "StartingTonnage")
            {
                RecalculateDeviation(row);
                return;
            }
        }

        private void RecalculateAllDeviations()
        {
            foreach (TonnageSensorRow row in _rows)
            {
                RecalculateDeviation(row);
            }
        }

        /// <summary>
        /// Computes Deviation as (Hit 1 monitor tons − starting tonnage) / starting tonnage × 100,
        /// shown with two decimals in the current culture. For example, a starting tonnage of "100"
        /// and a monitor value of 103 give "3.00%". Any missing or unusable input shows a dash
        /// instead.
        /// </summary>
        private void RecalculateDeviation(TonnageSensorRow row)
        {
            if (row == null)
            {
                return;
            }

            double ton;
            // Parsed in the current culture. A zero or near-zero starting tonnage is rejected
            // because it is the divisor.
            if (!double.TryParse(
                    row.StartingTonnage,
                    NumberStyles.Float,
                    CultureInfo.CurrentCulture,
                    out ton) ||
                Math.Abs(ton) < 0.000001)
            {
                row.DeviationDisplay = "—";
                return;
            }

            CalibrationHitRecord hitOne =
                GetHitOne();

            if (hitOne == null ||
                hitOne.TonnageMonitor == null ||
                hitOne.TonnageMonitor.Channels == null)
            {
                row.DeviationDisplay = "—";
                return;
            }

            int channelIndex =
                GetChannelIndex(row.Location);

            // Catches a Hit 1 record with fewer channels than the corner needs; RF needs at least
            // five.
            if (channelIndex < 0 ||
                channelIndex >=
                    hitOne.TonnageMonitor.Channels.Length)
            {
                row.DeviationDisplay = "—";
                return;
            }

            double monitorTons =
                hitOne.TonnageMonitor.Channels[channelIndex];

            if (double.IsNaN(monitorTons) ||
                double.IsInfinity(monitorTons))
            {
                row.DeviationDisplay = "—";
                return;
            }

            double deviationPercent =
                ((monitorTons - ton) / ton) * 100.0;

            row.DeviationDisplay =
                deviationPercent.ToString(
                    "0.00",
                    CultureInfo.CurrentCulture) + "%";
        }

        /// <summary>
        /// Maps a corner to its monitor channel: LR 1, RR 2, LF 3, RF 4. Channel 0 is never used
        /// for a corner, and any other value, including Unassigned, falls back to LR's channel 1.
        /// </summary>
        private static int GetChannelIndex(Corner corner)
        {
            switch (corner)
            {
                case Corner.RR: return 2;
                case Corner.LF: return 3;
                case Corner.RF: return 4;
                case Corner.LR:
                default:
                    return 1;
            }
        }

        private static Corner GetDefaultCorner(int index)
        {
            switch (index)
            {
                case 1: return Corner.RR;
                case 2: return Corner.LF;
                case 3: return Corner.RF;
                case 0:
                default:
                    return Corner.LR;
            }
        }

        /// <summary>
        /// Matches the combo items by their content text, ignoring case; a mode that matches no
        /// item selects the first item.
        /// </summary>
        private void SelectGainMode(string gainMode)
        {
            foreach (object item in GainModeComboBox.Items)
            {
                var comboItem = item as ComboBoxItem;
                if (comboItem == null)
                {
                    continue;
                }

                string content =
                    Convert.ToString(comboItem.Content);

                if (string.Equals(
                        content,
                        gainMode,
                        StringComparison.OrdinalIgnoreCase))
                {
                    GainModeComboBox.SelectedItem =
                        comboItem;

                    return;
                }
            }

            GainModeComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the selected item's text, or "V-DC" when nothing is selected.
        /// </summary>
        private string GetSelectedGainMode()
        {
            var item =
                GainModeComboBox.SelectedItem as ComboBoxItem;

            if (item != null)
            {
                return Convert.ToString(item.Content);
            }

            return "V-DC";
        }

        private void GainModeComboBox_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            string mode = GetSelectedGainMode();

            // Only the exact text "VALUE" counts as value mode; any other selection shows the V-DC
            // hint.
            StatusText.Text =
                mode == "VALUE"
                    ? "Gain values are entered as numeric values."
                    : "Gain values represent V-DC.";
        }

        private void SensorsGrid_CellEditEnding(
            object sender,
            DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding is raised before the edited value reaches the bound row, so the
            // recalculation is queued to run after the commit.
            Dispatcher.BeginInvoke(
                new Action(RecalculateAllDeviations));
        }

        private void SensorsGrid_CurrentCellChanged(
            object sender,
            EventArgs e)
        {
            // Commits the row whenever the current cell moves, so edited values reach the row
            // objects without the user leaving the row.
            SensorsGrid.CommitEdit(
                DataGridEditingUnit.Row,
                true);
        }

        private void SaveButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Commits any open cell edit and then the row, so text still in an editor is copied
            // into _rows before the draft is written.
            SensorsGrid.CommitEdit(
                DataGridEditingUnit.Cell,
                true);

            SensorsGrid.CommitEdit(
                DataGridEditingUnit.Row,
                true);

            EnsureDraftModel();

            TonnageSensorsInfo destination =
                Draft.TonnageSensorsInfo;

            destination.GainMode =
                GetSelectedGainMode();

            destination.Comments =
                CommentsTextBox.Text == null
                    ? string.Empty
                    : CommentsTextBox.Text.Trim();

            // Copies the rows by position into Sensors[0..3], creating an entry for each null
            // slot.
            for (int i = 0; i < 4; i++)
            {
                TonnageSensorRow row = _rows[i];
                TonnageSensorEntry entry =
                    destination.Sensors[i];

                if (entry == null)
                {
                    entry = new TonnageSensorEntry();
                    destination.Sensors[i] = entry;
                }

                entry.Location = row.Location;
                entry.Ratio = row.Ratio;
                entry.Filter = row.Filter;
                entry.PointsPerTon =
                    row.PointsPerTon;
                entry.BalanceResistor =
                    row.BalanceResistor;
                entry.GainValue = row.GainValue;
                entry.PeakVoltage =
                    row.PeakVoltage;
                entry.StartingTonnage =
                    row.StartingTonnage;
            }

            // Marks the section as saved, which stops auto-fill from running the next time the
            // window opens.
            destination.Completed = true;

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Fills empty sensor fields from an RV2 monitor. It needs a connected service whose last
        /// reading is RV2 with at least five capacities, plus PPT raw values for at least five
        /// channels; otherwise it returns without changing anything. CalibrationMode 2 selects V-DC
        /// and fills points-per-ton and peak voltage; any other mode selects VALUE and fills gain
        /// values.
        /// </summary>
        private async Task AutoFillRv2CalibrationValuesAsync()
        {
            TonnageMonitorService service =
                AppServices.TonnageMonitorService;

            if (service == null || !service.IsConnected)
            {
                return;
            }

            TonnageMonitorReading reading =
                service.LastReading;

            if (reading == null ||
                reading.Protocol !=
                    TonnageMonitorProtocolType.Rv2)
            {
                return;
            }

            if (reading.Capacities == null ||
                reading.Capacities.Length < 5)
            {
                return;
            }

            try
            {
                TonnageMonitorPptInfo ppt =
                    await service.ReadPptAsync();

                if (ppt == null ||
                    ppt.RawValues == null ||
                    ppt.RawValues.Length < 5)
                {
                    return;
                }

                bool pptMode =
                    reading.CalibrationMode == 2;

                SelectGainMode(
                    pptMode ? "V-DC" : "VALUE");

                CalibrationHitRecord hitOne =
                    GetHitOne();

                for (int i = 0; i < _rows.Count; i++)
                {
                    TonnageSensorRow row =
                        _rows[i];

                    int channel =
                        GetChannelIndex(
                            row.Location);

                    // Indexed by the row's channel (1–4), which the length checks above keep in
                    // range.
                    ushort calNumber =
                        ppt.RawValues[channel];

                    if (pptMode)
                    {
                        AutoFillPptModeRow(
                            row,
                            channel,
                            calNumber,
                            hitOne);
                    }
                    else
                    {
                        AutoFillGainModeRow(
                            row,
                            channel,
                            calNumber,
                            reading);
                    }
                }

                StatusText.Text = pptMode
                    ? "RV2 PPT and peak-voltage values were filled automatically."
                    : "RV2 gain values were filled automatically.";
            }
            catch (Exception)
            {
                // Rows filled before a failure keep their values; the message only says that
                // manual entry is needed.
                StatusText.Text =
                    "RV2 sensor values could not be filled automatically. Values may be entered manually.";
            }
        }

        /// <summary>
        /// Fills points-per-ton and peak voltage only in cells that are empty.
        /// </summary>
        private void AutoFillPptModeRow(
            TonnageSensorRow row,
            int channel,
            ushort calNumber,
            CalibrationHitRecord hit1)
        {
            if (row == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(row.PointsPerTon))
            {
                // The raw PPT number is divided by ten, so 1234 gives "123.4".
                double pointsPerTon =
                    calNumber / 10.0;

                row.PointsPerTon =
                    pointsPerTon.ToString(
                        "0.0",
                        CultureInfo.CurrentCulture);
            }

            // Peak voltage needs Hit 1's monitor value for this row's channel; without it the cell
            // stays empty.
            if (string.IsNullOrWhiteSpace(row.PeakVoltage) &&
                hit1 != null &&
                hit1.TonnageMonitor != null &&
                hit1.TonnageMonitor.Channels != null &&
                channel < hit1.TonnageMonitor.Channels.Length)
            {
                double monitorTons =
                    hit1.TonnageMonitor.Channels[channel];

                if (!double.IsNaN(monitorTons) &&
                    !double.IsInfinity(monitorTons))
                {
                    double peakVoltage =
                        CalculatePeakVoltage(
                            monitorTons,
                            calNumber);

                    row.PeakVoltage =
                        peakVoltage.ToString(
                            "0.0",
                            CultureInfo.CurrentCulture);
                }
            }
        }

        /// <summary>
        /// Fills an empty gain value from the channel's capacity and the PPT raw number.
        /// </summary>
        private static void AutoFillGainModeRow(
            TonnageSensorRow row,
            int channel,
            ushort calNumber,
            TonnageMonitorReading reading)
        {
            if (row == null ||
                reading == null ||
                channel < 0 ||
                channel >= reading.Capacities.Length)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(row.GainValue))
            {
                return;
            }

            int decimals =
                Math.Max(
                    0,
                    Math.Min(
                        4,
                        reading.DecimalPoint));

            double scale =
                Math.Pow(10.0, decimals);

            // Turns the capacity into a whole count of its last displayed digit; for example,
            // DecimalPoint 1 and a capacity of 150.0 give 1500.
            double capacityValue =
                Math.Round(
                    reading.Capacities[channel] * scale,
                    0,
                    MidpointRounding.AwayFromZero);

            // Continuing the example, a raw value of 512 gives 512 × 1500 / 1024 / 10 = 75, shown
            // as "75.0" with the same number of decimals.
            double gainValue =
                (calNumber * capacityValue) / 1024.0 / scale;

            row.GainValue =
                gainValue.ToString(
                    "F" + decimals,
                    CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// For example, 100 tons and a raw value of 1000 give 100 × 1000 / 99.9969482421875 × 1.25
        /// / 1024 × 2.5 ≈ 3.05, which the caller shows as "3.1".
        /// </summary>
        private static double CalculatePeakVoltage(
            double monitorTons,
            ushort calNumber)
        {
            return monitorTons * calNumber /
                99.9969482421875 * 1.25 /
                1024.0 * 2.5;
        }

        /// <summary>
        /// Returns the first hit record numbered 1, skipping null entries. It returns null when
        /// there is no draft, no hit list or no such hit.
        /// </summary>
        private CalibrationHitRecord GetHitOne()
        {
            if (Draft == null ||
                Draft.HitRecords == null)
            {
                return null;
            }

            return Draft.HitRecords.FirstOrDefault(
                hit => hit != null && hit.HitNumber == 1);
        }

        /// <summary>
        /// Removes the per-row handlers added in LoadDraftIntoRows.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            foreach (TonnageSensorRow row in _rows)
            {
                row.PropertyChanged -= Row_PropertyChanged;
            }

            base.OnClosed(e);
        }
    }
}
