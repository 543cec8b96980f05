/*
 * Lets the user view, auto-calculate and write PPT values for tonnage-monitor channels 1 to 4,
 * which the window labels LR, RR, LF and RF. On load it reads the current PPT from the shared
 * tonnage-monitor service and shows it in four text boxes, and a failed read closes the window.
 * Auto-calculate combines the service's last reading and capacities with the loaded PPT and the
 * load-cell tonnages given to the constructor. It only fills the text boxes. The Update button is
 * the only way to send the four values to the device, and it does so after validation and a
 * confirmation, then redisplays what the write returns.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using ForceView.Models;
using ForceView.Services;

namespace ForceView
{
    public partial class AdjustPptWindow : Window
    {
        /// <summary>
        /// Divisor in the auto-calculate formula, so changing it shifts every calculated PPT
        /// proportionally.
        /// </summary>
        private const double PptConst = 99.9969482421875;

        /// <summary>
        /// Holds the PPT last read or written. Auto-calculate needs it, so it stays null until the
        /// initial read succeeds.
        /// </summary>
        private TonnageMonitorPptInfo _currentPpt;

        /// <summary>
        /// Holds the load-cell tonnage for each channel, supplied by the caller. A value within
        /// 0.0001 of zero makes auto-calculate leave that channel's text box untouched.
        /// </summary>
        private readonly double _loadCellLr;
        private readonly double _loadCellRr;
        private readonly double _loadCellLf;
        private readonly double _loadCellRf;

        public AdjustPptWindow(double loadCellLr, double loadCellRr, double loadCellLf, double loadCellRf)
        {
            InitializeComponent();

            _loadCellLr = loadCellLr;
            _loadCellRr = loadCellRr;
            _loadCellLf = loadCellLf;
            _loadCellRf = loadCellRf;

            // The read is deferred to Loaded so the controls exist and the window is up before the
            // asynchronous device read starts.
            Loaded += AdjustPptWindow_Loaded;
        }

        private async void AdjustPptWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadPptAsync();
        }

        private async System.Threading.Tasks.Task LoadPptAsync()
        {
            SetBusy(true);

            try
            {
                StatusText.Text = "Reading PPT values...";
                _currentPpt = await AppServices.TonnageMonitorService.ReadPptAsync();
                DisplayPpt(_currentPpt);
                StatusText.Text = "PPT values loaded.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Unable to read PPT values.";
                MessageBox.Show(
                    this,
                    "Unable to read PPT values.\n\n" + ex.Message,
                    "View / Adjust PPT",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // Closing on a failed read keeps the user from editing or writing values that were
                // never loaded.
                Close();
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void DisplayPpt(TonnageMonitorPptInfo ppt)
        {
            // Channel index 0 is never shown, and indices 1 to 4 map to LR, RR, LF and RF. With
            // fewer than five entries the boxes keep their current text.
            if (ppt == null || ppt.Channels == null || ppt.Channels.Length < 5)
            {
                return;
            }

            PptLrTextBox.Text = FormatPpt(ppt.Channels[1]);
            PptRrTextBox.Text = FormatPpt(ppt.Channels[2]);
            PptLfTextBox.Text = FormatPpt(ppt.Channels[3]);
            PptRfTextBox.Text = FormatPpt(ppt.Channels[4]);
        }

        private static string FormatPpt(double value)
        {
            // Non-finite values show as blank, and TryReadPpt rejects a blank box, so such a
            // channel can't be written until the user types a value.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return string.Empty;
            }

            // Formats with the current culture to match the parsing in TryReadPpt.
            return value.ToString("0.0", CultureInfo.CurrentCulture);
        }

        private void AutoCalculateButton_Click(object sender, RoutedEventArgs e)
        {
            // Takes the service's LastReading instead of querying the device, so the result
            // depends on whatever reading the service last stored.
            TonnageMonitorReading reading = AppServices.TonnageMonitorService.LastReading;

            if (reading == null || reading.Channels == null || reading.Channels.Length < 5 ||
                reading.Capacities == null || reading.Capacities.Length < 5)
            {
                MessageBox.Show(
                    this,
                    "Current tonnage-monitor readings or channel capacities are unavailable.",
                    "Auto-Calculate PPT",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            if (_currentPpt == null || _currentPpt.Channels == null || _currentPpt.Channels.Length < 5)
            {
                MessageBox.Show(
                    this,
                    "Current PPT values are unavailable.",
                    "Auto-Calculate PPT",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // Collects warnings from all four channels so they appear in one message box instead
            // of four.
            StringBuilder warnings = new StringBuilder();

            CalculateOne(PptLrTextBox, reading, 1, _loadCellLr, _currentPpt.Channels[1], warnings, "CH1 (LR)");
            CalculateOne(PptRrTextBox, reading, 2, _loadCellRr, _currentPpt.Channels[2], warnings, "CH2 (RR)");
            CalculateOne(PptLfTextBox, reading, 3, _loadCellLf, _currentPpt.Channels[3], warnings, "CH3 (LF)");
            CalculateOne(PptRfTextBox, reading, 4, _loadCellRf, _currentPpt.Channels[4], warnings, "CH4 (RF)");

            StatusText.Text = "PPT values calculated. Review them before updating.";

            if (warnings.Length > 0)
            {
                MessageBox.Show(
                    this,
                    warnings.ToString(),
                    "PPT Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private static void CalculateOne(
            System.Windows.Controls.TextBox target,
            TonnageMonitorReading reading,
            int channel,
            double loadCellTons,
            double currentPptHuman,
            StringBuilder warnings,
            string label)
        {
            // Skips channels with no load-cell tonnage, which also avoids dividing by zero in the
            // formula below.
            if (Math.Abs(loadCellTons) < 0.0001)
            {
                return;
            }

            double ch = reading.Channels[channel];
            double capModel = reading.Capacities[channel];

            // Any non-finite input or a non-positive capacity leaves the text box with its
            // previous value.
            if (double.IsNaN(ch) || double.IsInfinity(ch) ||
                double.IsNaN(capModel) || double.IsInfinity(capModel) ||
                capModel <= 0 ||
                double.IsNaN(currentPptHuman) || double.IsInfinity(currentPptHuman))
            {
                return;
            }

            // Converts the displayed one-decimal PPT to the tenths-scaled whole number the formula
            // uses. For example, 12.34 becomes 123.4 and rounds to 123. A result of zero or less
            // stops the calculation.
            double currentPptFlash = Math.Round(currentPptHuman * 10.0, 0, MidpointRounding.AwayFromZero);

            if (currentPptFlash <= 0)
            {
                return;
            }

            // The new PPT scales linearly with the channel reading and the scaled current PPT, and
            // inversely with the load-cell tonnage, then rounds to one decimal. Doubling the
            // reading doubles the result.
            double newPptHuman = Math.Round(
                ch * currentPptFlash / PptConst * 1.25 / 1024.0 * 2.5 / 10.0 * 32767.0 / loadCellTons,
                1,
                MidpointRounding.AwayFromZero);

            target.Text = newPptHuman.ToString("0.0", CultureInfo.CurrentCulture);

            // Example: with capModel 100 and a new PPT of 300.0, voltage is 100*1.5*3000/32767,
            // about 13.7, which is above 9.375. The suggested range is then 307190.625/1500 ≈ 205
            // down to 122876.25/1500 ≈ 82.
            double voltage = capModel * 1.5 * (newPptHuman * 10.0) / 32767.0;
            double optMax = 307190.625 / (capModel * 1.5 * 10.0);
            double optMin = 122876.25 / (capModel * 1.5 * 10.0);

            // A value outside 3.75 to 9.375 still stays in the text box, and only a warning is
            // added.
            if (voltage > 9.375 || voltage < 3.75)
            {
                // Each entry after the first gets a line break and a blank line before it, because
                // the previous entry ends with Append rather than AppendLine.
                if (warnings.Length > 0)
                {
                    warnings.AppendLine();
                    warnings.AppendLine();
                }

                warnings.AppendLine(label + ": Calculated PPT not recommended.");
                warnings.AppendLine("Optimum PPT range is between " + Math.Round(optMax) + " and " + Math.Round(optMin) + ".");
                warnings.Append(voltage > 9.375
                    ? "Please calibrate at a higher Gain Voltage."
                    : "Please calibrate at a lower Gain Voltage.");
            }
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            double lr;
            double rr;
            double lf;
            double rf;

            // Stops at the first invalid box, so all four must parse before anything is written.
            if (!TryReadPpt(PptLrTextBox, out lr) ||
                !TryReadPpt(PptRrTextBox, out rr) ||
                !TryReadPpt(PptLfTextBox, out lf) ||
                !TryReadPpt(PptRfTextBox, out rf))
            {
                MessageBox.Show(
                    this,
                    "Enter a valid PPT value for all four channels.",
                    "View / Adjust PPT",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            MessageBoxResult confirm = MessageBox.Show(
                this,
                "Write these PPT values to the tonnage monitor?",
                "Update PPT",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            SetBusy(true);

            try
            {
                StatusText.Text = "Updating PPT values...";
                // The values returned by the write replace _currentPpt and the display, so later
                // auto-calculations start from what the service returned.
                _currentPpt = await AppServices.TonnageMonitorService.WritePptAsync(lr, rr, lf, rf);
                DisplayPpt(_currentPpt);
                StatusText.Text = "PPT values updated successfully.";

                MessageBox.Show(
                    this,
                    "PPT values were updated and verified successfully.",
                    "Update PPT",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Unable to update PPT values.";
                MessageBox.Show(
                    this,
                    "Unable to update PPT values.\n\n" + ex.Message,
                    "Update PPT",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private static bool TryReadPpt(System.Windows.Controls.TextBox textBox, out double value)
        {
            // Accepts only finite values from 0 to 6553.5, parsed with the current culture. Null
            // or blank boxes fail.
            value = 0;

            if (textBox == null || string.IsNullOrWhiteSpace(textBox.Text))
            {
                return false;
            }

            if (!double.TryParse(
                    textBox.Text,
                    NumberStyles.Float,
                    CultureInfo.CurrentCulture,
                    out value))
            {
                return false;
            }

            return !double.IsNaN(value) &&
                   !double.IsInfinity(value) &&
                   value >= 0 &&
                   value <= 6553.5;
        }

        /// <summary>
        /// Disables editing and both buttons while a read or write is in flight, so neither handler
        /// can start a second device operation at the same time.
        /// </summary>
        private void SetBusy(bool busy)
        {
            PptLrTextBox.IsEnabled = !busy;
            PptRrTextBox.IsEnabled = !busy;
            PptLfTextBox.IsEnabled = !busy;
            PptRfTextBox.IsEnabled = !busy;

            AutoCalculateButton.IsEnabled = !busy;
            UpdateButton.IsEnabled = !busy;
        }
    }
}
