/*
 * Edits the customer and press details of the current calibration. Fields are filled from
 * AppServices.CurrentCalibration.CustomerPressInfo once the window loads. The save handler checks
 * the required inputs, writes trimmed values straight back into that object and closes with
 * DialogResult true. The use-last-customer handler only refills boxes from a stored session, so
 * nothing reaches the calibration until save runs.
 */
using System;
using System.Windows;
using ForceView.Models;
using ForceView.Services;

namespace ForceView
{
    /// <summary>
    /// Per-test customer and press data: company & address, press manufacturer/model/number, calibration date, etc.
    /// Saved directly into AppServices.CurrentCalibration.CustomerPressInfo.
    /// </summary>
    public partial class CustomerPressInfoWindow : Window
    {
        /// <summary>
        /// This is read again on every access rather than cached, so loading and saving both act on
        /// whichever calibration is current at that moment. The window keeps no copy of its own.
        /// </summary>
        private CustomerPressInfo Info => AppServices.CurrentCalibration.CustomerPressInfo;

        public CustomerPressInfoWindow()
        {
            InitializeComponent();
            // The combo items are the boxed CapacityUnit values. This lets the load handler select
            // by Info.PressCapacityUnit and lets the save handler pattern-match the selection back
            // to the enum.
            CapacityUnitComboBox.ItemsSource = Enum.GetValues(typeof(CapacityUnit));
            Loaded += CustomerPressInfoWindow_Loaded;
        }

        private void CustomerPressInfoWindow_Loaded(object sender, RoutedEventArgs e)
        {
            CompanyTextBox.Text = Info.Company;
            AddressTextBox.Text = Info.Address;
            CityTextBox.Text = Info.City;
            StateTextBox.Text = Info.State;
            ZipTextBox.Text = Info.Zip;
            ContactTextBox.Text = Info.Contact;
            PhoneTextBox.Text = Info.Phone;
            ServiceOrderTextBox.Text = Info.ServiceOrder;
            CalibratedByTextBox.Text = Info.CalibratedBy;
            CalibrationDatePicker.SelectedDate = Info.CalibrationDate;
            PressManufacturerTextBox.Text = Info.PressManufacturer;
            PressNumberTextBox.Text = Info.PressNumber;
            PressModelTextBox.Text = Info.PressModel;
            PressCapacityTextBox.Text = Info.PressCapacity;
            CapacityUnitComboBox.SelectedItem = Info.PressCapacityUnit;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Company and calibration date are the only required inputs. On failure a message is
            // shown, focus moves to the offending control and nothing is written to Info, so a
            // partly filled dialog never changes the calibration.
            if (string.IsNullOrWhiteSpace(CompanyTextBox.Text))
            {
                MessageBox.Show(this, "Company is required.", "Customer / Press Info", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                CompanyTextBox.Focus();
                return;
            }

            if (CalibrationDatePicker.SelectedDate == null)
            {
                MessageBox.Show(this, "Calibration date is required.", "Customer / Press Info", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                CalibrationDatePicker.Focus();
                return;
            }

            Info.Company = CompanyTextBox.Text.Trim();
            Info.Address = AddressTextBox.Text.Trim();
            Info.City = CityTextBox.Text.Trim();
            Info.State = StateTextBox.Text.Trim();
            Info.Zip = ZipTextBox.Text.Trim();
            Info.Contact = ContactTextBox.Text.Trim();
            Info.Phone = PhoneTextBox.Text.Trim();
            Info.ServiceOrder = ServiceOrderTextBox.Text.Trim();
            Info.CalibratedBy = CalibratedByTextBox.Text.Trim();
            // Date drops the time of day, so a selection carrying 14:30 is stored with a time of
            // 00:00.
            Info.CalibrationDate = CalibrationDatePicker.SelectedDate.Value.Date;
            Info.PressManufacturer = PressManufacturerTextBox.Text.Trim();
            Info.PressNumber = PressNumberTextBox.Text.Trim();
            Info.PressModel = PressModelTextBox.Text.Trim();
            Info.PressCapacity = PressCapacityTextBox.Text.Trim();

            // If no unit is selected, the previously stored unit is kept rather than cleared.
            if (CapacityUnitComboBox.SelectedItem is CapacityUnit unit)
            {
                Info.PressCapacityUnit = unit;
            }

            // DialogResult stays unset on the validation failures above, so only a completed save
            // reports true to the caller.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Refills only company, address, city and state, zip, contact and phone. Press, service
        /// order and calibration fields keep what was typed, and Info is untouched until save. Null
        /// fields become empty strings, and any exception from the session manager is shown in an
        /// error box instead of propagating.
        /// </summary>
        private void UseLastCustomerButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var manager = AppServices.CalibrationSessionManager;
                var sessions = manager.GetSessions();

                if (sessions == null || sessions.Count == 0)
                {
                    MessageBox.Show(this, "No saved calibration sessions are available.", "Use Last Customer", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Index 0 is treated as the most recent session, which depends on the order
                // GetSessions returns.
                var lastSession = sessions[0];

                // Load the draft
                var draft = manager.Load(lastSession.SessionId, out _);
                if (draft == null || draft.CustomerPressInfo == null)
                {
                    MessageBox.Show(this, "The most recent calibration does not contain customer information.", "Use Last Customer", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var lastInfo = draft.CustomerPressInfo;

                CompanyTextBox.Text = lastInfo.Company ?? string.Empty;
                AddressTextBox.Text = lastInfo.Address ?? string.Empty;
                CityTextBox.Text = lastInfo.City ?? string.Empty;
                StateTextBox.Text = lastInfo.State ?? string.Empty;
                ZipTextBox.Text = lastInfo.Zip ?? string.Empty;
                ContactTextBox.Text = lastInfo.Contact ?? string.Empty;
                PhoneTextBox.Text = lastInfo.Phone ?? string.Empty;

                // Focus at the end of the company name to make it easy to tweak, e.g. "Company 2"
                CompanyTextBox.Focus();
                CompanyTextBox.CaretIndex = CompanyTextBox.Text.Length;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Unable to load the previous customer information:\n\n" + ex.Message, "Use Last Customer", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
