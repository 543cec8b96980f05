/*
 * Edits the checklist attached to the shared calibration draft in AppServices.CurrentCalibration.
 * On load it warns and closes if no draft exists. Otherwise it creates checklist info when missing
 * and copies the stored strings into the combo boxes and text boxes. Save writes every control
 * back as trimmed strings, marks the checklist completed and closes with DialogResult true. Combo
 * values are matched by item caption text, so stored strings must equal a caption, ignoring case,
 * to be shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ForceView.Models;
using ForceView.Services;

namespace ForceView
{
    public partial class CalibrationChecklistWindow : Window
    {
        /// <summary>
        /// Read through on every access, so the window always works on whatever draft is current.
        /// </summary>
        private CalibrationDraft Draft { get { return AppServices.CurrentCalibration; } }

        public CalibrationChecklistWindow()
        {
            InitializeComponent();

            // The draft check waits for Loaded, when the window exists and can own the warning
            // before closing itself.
            Loaded += CalibrationChecklistWindow_Loaded;
        }

        private void CalibrationChecklistWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (Draft == null)
            {
                MessageBox.Show(this, "No active calibration session is available.",
                    "Calibration Checklist",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                Close();
                return;
            }

            EnsureDraftModel();
            LoadDraftIntoControls();

            // Completed is only ever set by a previous Save, so it tells whether saved answers
            // were loaded.
            StatusText.Text = Draft.CalibrationChecklistInfo.Completed
                ? "Previously saved checklist loaded."
                : "Complete the checklist and click Save.";
        }

        private void EnsureDraftModel()
        {
            if (Draft.CalibrationChecklistInfo == null)
                Draft.CalibrationChecklistInfo = new CalibrationChecklistInfo();
        }

        private void LoadDraftIntoControls()
        {
            CalibrationChecklistInfo info = Draft.CalibrationChecklistInfo;

            SelectComboBoxValue(SensorsTorquedComboBox, info.SensorsTorqued);
            SelectComboBoxValue(TriggerComboBox, info.Trigger);
            SelectComboBoxValue(PressStopsComboBox, info.PressStopsWithAlarm);
            SelectComboBoxValue(InsertFilledComboBox, info.CalibrationInsertFilledOut);
            SelectComboBoxValue(StickerAppliedComboBox, info.CalibrationStickerApplied);
            SelectComboBoxValue(SignatureComboBox, info.SignatureCapturedAttached);
            SelectComboBoxValue(CalibrationMethodComboBox, info.CalibrationMethod);

            TriggerSettingTextBox.Text = info.TriggerSetting ?? string.Empty;
            DelaySettingTextBox.Text = info.DelaySetting ?? string.Empty;
            CommunicationAddressTextBox.Text = info.CommunicationAddress ?? string.Empty;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Ensures the current draft has a checklist object before it is written.
            EnsureDraftModel();

            CalibrationChecklistInfo info = Draft.CalibrationChecklistInfo;

            info.SensorsTorqued = GetComboBoxValue(SensorsTorquedComboBox);
            info.Trigger = GetComboBoxValue(TriggerComboBox);
            info.PressStopsWithAlarm = GetComboBoxValue(PressStopsComboBox);
            info.CalibrationInsertFilledOut = GetComboBoxValue(InsertFilledComboBox);
            info.CalibrationStickerApplied = GetComboBoxValue(StickerAppliedComboBox);
            info.SignatureCapturedAttached = GetComboBoxValue(SignatureComboBox);
            info.TriggerSetting = GetText(TriggerSettingTextBox);
            info.DelaySetting = GetText(DelaySettingTextBox);
            info.CalibrationMethod = GetComboBoxValue(CalibrationMethodComboBox);
            info.CommunicationAddress = GetText(CommunicationAddressTextBox);
            // Marked completed with no field validation, so blank answers are saved as empty
            // strings.
            info.Completed = true;

            DialogResult = true;
            Close();
        }

        private static string GetText(TextBox textBox)
        {
            return textBox == null || textBox.Text == null ? string.Empty : textBox.Text.Trim();
        }

        private static string GetComboBoxValue(ComboBox comboBox)
        {
            ComboBoxItem item = comboBox == null ? null : comboBox.SelectedItem as ComboBoxItem;
            // Returns the selected item's trimmed caption, or an empty string when nothing is
            // selected.
            return item == null ? string.Empty : Convert.ToString(item.Content).Trim();
        }

        /// <summary>
        /// Matches ignoring case and falls back to the first item when nothing matches. A
        /// never-saved field with an empty value therefore shows item 0, and saving then stores
        /// that item's caption.
        /// </summary>
        private static void SelectComboBoxValue(ComboBox comboBox, string value)
        {
            if (comboBox == null)
                return;

            value = value ?? string.Empty;

            foreach (object itemObject in comboBox.Items)
            {
                ComboBoxItem item = itemObject as ComboBoxItem;
                if (item == null)
                    continue;

                if (string.Equals(Convert.ToString(item.Content), value, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }

            comboBox.SelectedIndex = 0;
        }
    }
}
