/*
 * Lets the user view and edit the tonnage monitor details held on the current calibration,
 * including model, status, mode switches, resolver dividers and per-sensor signal flags. The
 * constructor fills every combo box with its fixed option list, and the Loaded handler then copies
 * stored values into the controls. Save validates manufacturer and model, writes every control
 * back into the same object and closes with a true dialog result. Changing the model enables or
 * disables the model-specific groups.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ForceView.Models;
using ForceView.Services;

namespace ForceView
{
    public partial class TonnageMonitorInfoWindow : Window
    {
        /// <summary>
        /// Reads through the calibration service on every access, so loading and saving both work
        /// on whatever object it currently returns. Because properties are assigned through it,
        /// that object is a reference type and edits land on it directly.
        /// </summary>
        private TonnageMonitorInfo Info
        {
            get { return AppServices.CurrentCalibration.TonnageMonitorInfo; }
        }

        public TonnageMonitorInfoWindow()
        {
            // Runs first so the named controls exist before option lists are attached.
            InitializeComponent();
            // Option lists must be in place before Loaded assigns SelectedItem, or no stored
            // string could match an item.
            ConfigureSelections();
            Loaded += TonnageMonitorInfoWindow_Loaded;
        }

        private void ConfigureSelections()
        {
            // The leading empty string stands for "not set"; Save rejects it for the model but
            // stores it as-is for status.
            ModelComboBox.ItemsSource = new string[]
            {
                "", "ZT-1", "ZT-2", "ZT-4", "ZT-SLIM", "SLM R2", "TTLM", "PWI", "QUIKLEARN", "TQM", "N260", "N600", "OTHER"
            };
            StatusComboBox.ItemsSource = new string[]
            {
                "", "WORKING CORRECTLY", "NEW INSTALL", "CORNER ISSUE", "VALUE ISSUE", "MONITOR ISSUE", "OTHER"
            };
            SetOptions(ZtThHLComboBox, "", "Th.H", "Th.L");
            SetOptions(ZtOffAzComboBox, "", "OFF", "AZ");
            SetOptions(ZtOffPrbComboBox, "", "OFF", "PRB");
            SetOptions(ZtTrkPeakComboBox, "", "TRK", "PEAK");
            SetOptions(ZtZroGainComboBox, "", "ZRO", "GAIN");
            SetOptions(ResolverMasterSlaveComboBox, "", "MSTR", "SLV");
            SetOptions(ResolverRotation4ComboBox, "", "OFF", "/4");
            SetOptions(ResolverStat1Div2ComboBox, "", "OFF", "/2");
            SetOptions(ResolverStat1Div3ComboBox, "", "OFF", "/3");
            SetOptions(ResolverStat1Div5ComboBox, "", "OFF", "/5");
            SetOptions(ResolverStat2Div2ComboBox, "", "OFF", "/2");
            SetOptions(ResolverStat2Div3ComboBox, "", "OFF", "/3");
            SetOptions(ResolverStat2Div5ComboBox, "", "OFF", "/5");
            SetOptions(TtRunCalComboBox, "", "RUN", "CAL");
            SetOptions(TtGainZeroComboBox, "", "GAIN", "ZRO");
            SetOptions(TtTrackPeakComboBox, "", "TRK", "PK");
            SetOptions(TtNormallyClosedOpenComboBox, "", "N.C.", "N.O.");
        }

        /// <summary>
        /// Each switch box gets a leading empty entry plus its two positions, so an unset switch
        /// round-trips as an empty string.
        /// </summary>
        private static void SetOptions(ComboBox comboBox, params string[] values)
        {
            comboBox.ItemsSource = values;
        }

        /// <summary>
        /// A stored value that matches none of a box's options leaves that box with no selection;
        /// Save then writes it back as an empty string.
        /// </summary>
        private void TonnageMonitorInfoWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ManufacturerTextBox.Text = Info.Manufacturer;
            ModelComboBox.SelectedItem = Info.Model;
            SerialNumberTextBox.Text = Info.SerialNumber;
            StatusComboBox.SelectedItem = Info.StatusUponArrival;
            NotesTextBox.Text = Info.Notes;

            ZtThHLComboBox.SelectedItem = Info.ZtThHL;
            ZtOffAzComboBox.SelectedItem = Info.ZtOffAz;
            ZtOffPrbComboBox.SelectedItem = Info.ZtOffPrb;
            ZtTrkPeakComboBox.SelectedItem = Info.ZtTrkPeak;
            ZtZroGainComboBox.SelectedItem = Info.ZtZroGain;

            ResolverMasterSlaveComboBox.SelectedItem = Info.ResolverMasterSlave;
            ResolverRotation4ComboBox.SelectedItem = Info.ResolverRotation4;
            ResolverStat1Div2ComboBox.SelectedItem = Info.ResolverStat1Div2;
            ResolverStat1Div3ComboBox.SelectedItem = Info.ResolverStat1Div3;
            ResolverStat1Div5ComboBox.SelectedItem = Info.ResolverStat1Div5;
            ResolverStat2Div2ComboBox.SelectedItem = Info.ResolverStat2Div2;
            ResolverStat2Div3ComboBox.SelectedItem = Info.ResolverStat2Div3;
            ResolverStat2Div5ComboBox.SelectedItem = Info.ResolverStat2Div5;

            TtRunCalComboBox.SelectedItem = Info.TtRunCal;
            TtGainZeroComboBox.SelectedItem = Info.TtGainZero;
            TtTrackPeakComboBox.SelectedItem = Info.TtTrackPeak;
            TtNormallyClosedOpenComboBox.SelectedItem = Info.TtNormallyClosedOpen;

            // Must run before indexing, since a null or wrongly sized array would throw on the
            // reads below.
            EnsureSensorSignalArray();
            // Row 0 holds the Vc flags, row 1 LgSm and row 2 Filter; columns 0 to 3 are sensors 1
            // to 4.
            Sensor1VcCheckBox.IsChecked = Info.SensorSignal[0, 0];
            Sensor2VcCheckBox.IsChecked = Info.SensorSignal[0, 1];
            Sensor3VcCheckBox.IsChecked = Info.SensorSignal[0, 2];
            Sensor4VcCheckBox.IsChecked = Info.SensorSignal[0, 3];
            Sensor1LgSmCheckBox.IsChecked = Info.SensorSignal[1, 0];
            Sensor2LgSmCheckBox.IsChecked = Info.SensorSignal[1, 1];
            Sensor3LgSmCheckBox.IsChecked = Info.SensorSignal[1, 2];
            Sensor4LgSmCheckBox.IsChecked = Info.SensorSignal[1, 3];
            Sensor1FilterCheckBox.IsChecked = Info.SensorSignal[2, 0];
            Sensor2FilterCheckBox.IsChecked = Info.SensorSignal[2, 1];
            Sensor3FilterCheckBox.IsChecked = Info.SensorSignal[2, 2];
            Sensor4FilterCheckBox.IsChecked = Info.SensorSignal[2, 3];

            OtherSettingsTextBox.Text = Info.OtherSettings;
            // Called directly so the group enablement matches the loaded model.
            UpdateModelSpecificSections();
        }

        /// <summary>
        /// Each failed check returns before any field is written, so a rejected save leaves the
        /// stored info unchanged.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrWhiteSpace(ManufacturerTextBox.Text))
            {
                MessageBox.Show(this, "Monitor manufacturer is required.", "Tonnage Monitor", MessageBoxButton.OK, MessageBoxImage.Warning);
                ManufacturerTextBox.Focus();
                return;
            }
            // The model is required: both no selection and the leading empty entry are refused.
            if (ModelComboBox.SelectedItem == null || String.IsNullOrWhiteSpace(ModelComboBox.SelectedItem.ToString()))
            {
                MessageBox.Show(this, "Select a monitor model.", "Tonnage Monitor", MessageBoxButton.OK, MessageBoxImage.Warning);
                ModelComboBox.Focus();
                return;
            }

            // Text fields are trimmed before storing, so "  ACME " is saved as "ACME".
            Info.Manufacturer = ManufacturerTextBox.Text.Trim();
            Info.Model = GetSelectedText(ModelComboBox);
            Info.SerialNumber = SerialNumberTextBox.Text.Trim();
            Info.StatusUponArrival = GetSelectedText(StatusComboBox);
            Info.Notes = NotesTextBox.Text.Trim();

            // Switch values are saved even when their group is disabled for the chosen model, so
            // earlier settings persist after a model change.
            Info.ZtThHL = GetSelectedText(ZtThHLComboBox);
            Info.ZtOffAz = GetSelectedText(ZtOffAzComboBox);
            Info.ZtOffPrb = GetSelectedText(ZtOffPrbComboBox);
            Info.ZtTrkPeak = GetSelectedText(ZtTrkPeakComboBox);
            Info.ZtZroGain = GetSelectedText(ZtZroGainComboBox);

            Info.ResolverMasterSlave = GetSelectedText(ResolverMasterSlaveComboBox);
            Info.ResolverRotation4 = GetSelectedText(ResolverRotation4ComboBox);
            Info.ResolverStat1Div2 = GetSelectedText(ResolverStat1Div2ComboBox);
            Info.ResolverStat1Div3 = GetSelectedText(ResolverStat1Div3ComboBox);
            Info.ResolverStat1Div5 = GetSelectedText(ResolverStat1Div5ComboBox);
            Info.ResolverStat2Div2 = GetSelectedText(ResolverStat2Div2ComboBox);
            Info.ResolverStat2Div3 = GetSelectedText(ResolverStat2Div3ComboBox);
            Info.ResolverStat2Div5 = GetSelectedText(ResolverStat2Div5ComboBox);

            Info.TtRunCal = GetSelectedText(TtRunCalComboBox);
            Info.TtGainZero = GetSelectedText(TtGainZeroComboBox);
            Info.TtTrackPeak = GetSelectedText(TtTrackPeakComboBox);
            Info.TtNormallyClosedOpen = GetSelectedText(TtNormallyClosedOpenComboBox);

            EnsureSensorSignalArray();
            // IsChecked is nullable; comparing with true turns an indeterminate or null state into
            // false.
            Info.SensorSignal[0, 0] = Sensor1VcCheckBox.IsChecked == true;
            Info.SensorSignal[0, 1] = Sensor2VcCheckBox.IsChecked == true;
            Info.SensorSignal[0, 2] = Sensor3VcCheckBox.IsChecked == true;
            Info.SensorSignal[0, 3] = Sensor4VcCheckBox.IsChecked == true;
            Info.SensorSignal[1, 0] = Sensor1LgSmCheckBox.IsChecked == true;
            Info.SensorSignal[1, 1] = Sensor2LgSmCheckBox.IsChecked == true;
            Info.SensorSignal[1, 2] = Sensor3LgSmCheckBox.IsChecked == true;
            Info.SensorSignal[1, 3] = Sensor4LgSmCheckBox.IsChecked == true;
            Info.SensorSignal[2, 0] = Sensor1FilterCheckBox.IsChecked == true;
            Info.SensorSignal[2, 1] = Sensor2FilterCheckBox.IsChecked == true;
            Info.SensorSignal[2, 2] = Sensor3FilterCheckBox.IsChecked == true;
            Info.SensorSignal[2, 3] = Sensor4FilterCheckBox.IsChecked == true;
            Info.OtherSettings = OtherSettingsTextBox.Text.Trim();

            // Setting DialogResult lets the caller detect a confirmed save; cancelling by other
            // means never touches Info.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Keeps the flag grid at exactly 3 by 4. A null array, or one shaped 2 by 4, is replaced
        /// with a fresh all-false grid and its old contents are lost, so every sensor checkbox
        /// shows unchecked.
        /// </summary>
        private void EnsureSensorSignalArray()
        {
            if (Info.SensorSignal == null || Info.SensorSignal.GetLength(0) != 3 || Info.SensorSignal.GetLength(1) != 4)
            {
                Info.SensorSignal = new bool[3, 4];
            }
        }

        private static string GetSelectedText(ComboBox comboBox)
        {
            // Returns an empty string for no selection, so saved fields are never null from this
            // path.
            return comboBox.SelectedItem == null ? String.Empty : comboBox.SelectedItem.ToString();
        }

        private void UpdateModelSpecificSections()
        {
            string model = GetSelectedText(ModelComboBox);
            // Only "OTHER" is matched without regard to case; the other model names must match
            // exactly as listed.
            bool manual = String.Equals(model, "OTHER", StringComparison.OrdinalIgnoreCase);
            // Example: "ZT-SLIM" sets zeroTrack and resolver but not ttModel, enabling the
            // zero-track, sensor-signal and resolver groups while the TT group stays disabled.
            bool zeroTrack = manual || model == "ZT-SLIM" || model == "ZT-1" || model == "ZT-2" || model == "ZT-4";
            bool resolver = manual || model == "ZT-SLIM" || model == "SLM R2" || model == "PWI" || model == "N260";
            // "OTHER" enables all four groups, while the empty entry, "TQM" or "QUIKLEARN" enables
            // none.
            bool ttModel = manual || model == "TTLM";

            ZtModeSwitchGroupBox.IsEnabled = zeroTrack;
            // The sensor-signal flags share the zero-track condition, so they are editable only
            // for the ZT models and "OTHER".
            SensorSignalConfigGroupBox.IsEnabled = zeroTrack;
            ResolverGroupBox.IsEnabled = resolver;
            TtModeSwitchGroupBox.IsEnabled = ttModel;
        }

        private void ModelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reapplies the enablement on every selection change, including the assignment made
            // while loading.
            UpdateModelSpecificSections();
        }
    }
}
