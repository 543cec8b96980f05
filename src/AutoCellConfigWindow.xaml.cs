/*
 * Edits an AutoCell configuration in a modal dialog and, on Save, builds a validated new config in
 * RequestedConfig rather than changing the object passed in. The constructor copies the incoming
 * config into _originalConfig, fills the combo boxes, loads the values into the controls, and then
 * locks capacity, serial number, decimal point and mode unless service authorization is active.
 * Save checks name and units for every user. Authorized users also have serial number, decimal
 * point, mode and capacity checked, while unauthorized saves carry those four over from the copy.
 * Capacity is held as a scaled integer that ParseCapacity and FormatCapacity convert to and from
 * decimal text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ForceView.Models;
using ForceView.Services;

namespace ForceView
{
    public partial class AutoCellConfigWindow : Window
    {
        /// <summary>
        /// Normalized copy of the caller's config; the caller's instance is only read. Later used
        /// for the kN rule, the firmware version and every value an unauthorized save keeps.
        /// </summary>
        private readonly AutoCellConfig _originalConfig;

        public AutoCellConfigWindow(AutoCellConfig currentConfig)
        {
            if (currentConfig == null) throw new ArgumentNullException("currentConfig");
            InitializeComponent();

            // Clamping keeps DecimalPoint within the 0–3 items and Mode within the 0/1 items, so
            // the SelectedItem assignments in LoadCurrentValues find a match; e.g. DecimalPoint 5
            // becomes 3 and Mode 2 becomes 1.
            _originalConfig = new AutoCellConfig
            {
                DeviceName = currentConfig.DeviceName,
                Capacity = currentConfig.Capacity,
                DecimalPoint = Math.Max(0, Math.Min(3, currentConfig.DecimalPoint)),
                Mode = currentConfig.Mode == 0 ? 0 : 1,
                Units = currentConfig.Units,
                SerialNumber = currentConfig.SerialNumber,
                FirmwareVersion = currentConfig.FirmwareVersion
            };

            // Boxed ints, so SaveButton_Click can cast SelectedItem straight back to int.
            DecimalPointComboBox.ItemsSource = new[] { 0, 1, 2, 3 };
            ModeComboBox.ItemsSource = new[] { 0, 1 };

            var units = new List<UnitsOption>
            {
                new UnitsOption(AutoCellUnits.UsTons, "US Tons", true),
                new UnitsOption(AutoCellUnits.MetricTons, "Metric Tons", true)
            };
            // kN is listed only when the device already uses it, so the current value can still be
            // shown; Save refuses a switch to kN from other units.
            if (_originalConfig.Units == AutoCellUnits.Kilonewtons)
            {
                units.Add(new UnitsOption(AutoCellUnits.Kilonewtons, "kN (not currently supported)", false));
            }
            UnitsComboBox.ItemsSource = units;

            LoadCurrentValues();
            // Runs after LoadCurrentValues, so locked fields still display the device's current
            // values.
            ApplyAuthorizationState();
        }

        private void ApplyAuthorizationState()
        {
            bool authorized = AppServices.ServiceAuthorization.IsAuthorized;
            CapacityTextBox.IsReadOnly = !authorized;
            SerialNumberTextBox.IsReadOnly = !authorized;
            DecimalPointComboBox.IsEnabled = authorized;
            ModeComboBox.IsEnabled = authorized;
            CapacityTextBox.IsTabStop = authorized;
            SerialNumberTextBox.IsTabStop = authorized;
            ServiceRestrictionText.Visibility = authorized ? Visibility.Collapsed : Visibility.Visible;
            // Called only from the constructor, so the locked state reflects authorization when
            // the window opened.
            if (!authorized)
            {
                CapacityTextBox.Background = System.Windows.Media.Brushes.WhiteSmoke;
                SerialNumberTextBox.Background = System.Windows.Media.Brushes.WhiteSmoke;
            }
        }

        /// <summary>
        /// Null until a Save passes validation; read it only after the dialog returns true.
        /// </summary>
        public AutoCellConfig RequestedConfig { get; private set; }

        private void LoadCurrentValues()
        {
            NameTextBox.Text = _originalConfig.DeviceName ?? string.Empty;
            CapacityTextBox.Text = _originalConfig.CapacityDisplay;
            DecimalPointComboBox.SelectedItem = _originalConfig.DecimalPoint;
            ModeComboBox.SelectedItem = _originalConfig.Mode;
            UnitsComboBox.SelectedItem = FindUnitsOption(_originalConfig.Units);
            SerialNumberTextBox.Text = _originalConfig.SerialNumber ?? string.Empty;
            FirmwareVersionTextBox.Text = string.IsNullOrWhiteSpace(_originalConfig.FirmwareVersion)
                ? "Not available" : _originalConfig.FirmwareVersion;
            NameTextBox.SelectAll();
            NameTextBox.Focus();
        }

        /// <summary>
        /// Finds the option by enum value because SelectedItem must be one of the list's own
        /// instances. Returns null if the units are not listed, which leaves nothing selected and
        /// makes Save ask for units.
        /// </summary>
        private UnitsOption FindUnitsOption(AutoCellUnits units)
        {
            foreach (object item in UnitsComboBox.Items)
            {
                UnitsOption option = item as UnitsOption;
                if (option != null && option.Value == units) return option;
            }
            return null;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            ValidationText.Text = string.Empty;

            string name = NameTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                ShowValidation("Enter a name for the AutoCell.", NameTextBox);
                return;
            }
            // ASCII encoding counts each character as one byte, so this is a length check, and it
            // runs before the ASCII check. A 25-character accented name therefore gets the length
            // message first.
            if (Encoding.ASCII.GetByteCount(name) > 20)
            {
                ShowValidation("The AutoCell name cannot exceed 20 ASCII characters.", NameTextBox);
                return;
            }
            foreach (char c in name)
            {
                if (c > 127)
                {
                    ShowValidation("The AutoCell name may contain only standard ASCII characters.", NameTextBox);
                    return;
                }
            }

            UnitsOption selectedUnits = UnitsComboBox.SelectedItem as UnitsOption;
            if (selectedUnits == null)
            {
                ShowValidation("Select the AutoCell units.", UnitsComboBox);
                return;
            }
            // kN survives only when the original config was already kN.
            if (selectedUnits.Value == AutoCellUnits.Kilonewtons && _originalConfig.Units != AutoCellUnits.Kilonewtons)
            {
                ShowValidation("kN is not currently supported.", UnitsComboBox);
                return;
            }

            string serialNumber;
            int decimalPoint;
            int mode;
            int capacity;
            // Authorization is read again at save time, not reused from when the window opened.
            if (AppServices.ServiceAuthorization.IsAuthorized)
            {
                serialNumber = SerialNumberTextBox.Text.Trim();
                if (serialNumber.Length > 20)
                {
                    ShowValidation("The AutoCell serial number cannot exceed 20 characters.", SerialNumberTextBox);
                    return;
                }

                if (DecimalPointComboBox.SelectedItem == null)
                {
                    ShowValidation("Select a decimal-point setting.", DecimalPointComboBox);
                    return;
                }
                decimalPoint = (int)DecimalPointComboBox.SelectedItem;
                if (decimalPoint < 0 || decimalPoint > 3)
                {
                    ShowValidation("Decimal point must be between 0 and 3.", DecimalPointComboBox);
                    return;
                }

                // No selection falls back to mode 0.
                mode = ModeComboBox.SelectedItem == null ? 0 : (int)ModeComboBox.SelectedItem;

                // Catches FormatException for unparsable text and the overflow ToInt32 raises for
                // values too large for an int.
                try
                {
                    capacity = ParseCapacity(CapacityTextBox.Text, decimalPoint);
                }
                catch (Exception)
                {
                    ShowValidation("Enter a valid capacity.", CapacityTextBox);
                    return;
                }
                // The range applies to the scaled integer: at decimal point 2, "999.99" becomes
                // 99999 and passes, while "1000" becomes 100000 and fails.
                if (capacity < 0 || capacity > 99999)
                {
                    ShowValidation("The scaled capacity must be between 0 and 99999.", CapacityTextBox);
                    return;
                }
                // Measured on the text as it would be displayed, e.g. 99999 at decimal point 2
                // formats as "999.99", six characters.
                string displayCapacity = FormatCapacity(capacity, decimalPoint);
                if (Encoding.ASCII.GetByteCount(displayCapacity) > 6)
                {
                    ShowValidation("The formatted capacity cannot exceed six characters.", CapacityTextBox);
                    return;
                }
            }
            else
            {
                // Unauthorized users cannot change these fields, so the normalized original values
                // are saved unchanged.
                serialNumber = _originalConfig.SerialNumber;
                decimalPoint = _originalConfig.DecimalPoint;
                mode = _originalConfig.Mode;
                capacity = _originalConfig.Capacity;
            }

            RequestedConfig = new AutoCellConfig
            {
                DeviceName = name,
                Capacity = capacity,
                DecimalPoint = decimalPoint,
                Mode = mode,
                Units = selectedUnits.Value,
                SerialNumber = serialNumber,
                FirmwareVersion = _originalConfig.FirmwareVersion
            };
            // Setting DialogResult closes the modal dialog, and the caller then reads
            // RequestedConfig.
            DialogResult = true;
        }

        /// <summary>
        /// Expands the advanced section for any control except the name and units boxes, collapses
        /// it for those two, and focuses the control at fault.
        /// </summary>
        private void ShowValidation(string message, Control control)
        {
            ValidationText.Text = message;
            AdvancedExpander.IsExpanded = !object.ReferenceEquals(control, NameTextBox) && 
                !object.ReferenceEquals(control, UnitsComboBox);
            control.Focus();
        }

        /// <summary>
        /// Only a decimal point is allowed in the number, with no sign or group separators, and
        /// invariant culture makes '.' the separator. For example, "12.345" at decimal point 2
        /// becomes 1234.5, which rounds away from zero to 1235.
        /// </summary>
        private static int ParseCapacity(string text, int decimalPoint)
        {
            decimal parsed;
            if (!decimal.TryParse(text.Trim(), NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out parsed))
            {
                throw new FormatException("Invalid capacity.");
            }

            decimal factor = 1m;
            // Builds 10^decimalPoint, e.g. 1000 for 3.
            for (int i = 0; i < decimalPoint; i++) factor *= 10m;
            return decimal.ToInt32(decimal.Round(parsed * factor, 0, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Inverse of ParseCapacity. 12345 at decimal point 2 gives "123.45", and 5 at decimal
        /// point 2 is padded to "005" and gives "0.05".
        /// </summary>
        private static string FormatCapacity(int rawCapacity, int decimalPoint)
        {
            string text = rawCapacity.ToString(CultureInfo.InvariantCulture);
            if (decimalPoint <= 0)
            {
                return text;
            }
            // Padding to at least decimalPoint+1 digits leaves one digit before the point.
            while (text.Length <= decimalPoint)
            {
                text = "0" + text;
            }
            int insertAt = text.Length - decimalPoint;
            return text.Insert(insertAt, ".");
        }

        /// <summary>
        /// Pairs a units value with its label; ToString supplies the text the combo box shows.
        /// </summary>
        private sealed class UnitsOption
        {
            public UnitsOption(AutoCellUnits value, string displayName, bool selectable)
            {
                Value = value;
                DisplayName = displayName;
                Selectable = selectable;
            }
            public AutoCellUnits Value { get; private set; }
            public string DisplayName { get; private set; }
            public bool Selectable { get; private set; }
            public override string ToString() { return DisplayName; }
        }
    }
}
