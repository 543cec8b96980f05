/*
 * Runs a bench window that sends simulated press hits to connected AutoCells over BLE and to a
 * tonnage monitor, and later returns both to zero. The capacity and percentage inputs drive a live
 * tonnage preview. A hit first validates the inputs, then builds per-corner percentages with an
 * optional random offset. It sends to the AutoCells first and the monitor second, and merges both
 * outcomes into one status line. The _commandInProgress flag, set through SetCommandBusy, keeps a
 * hit and a zero from overlapping, and an optional DispatcherTimer sends the zero after a hold
 * time. Closing is cancelled once so zero commands can go out first, and the close flags are
 * rechecked after every await.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ForceView.Bluetooth;
using ForceView.Services;

namespace ForceView.Demo
{
    /// <summary>
    /// Bench/demo simulation tools for the AutoCell and tonnage monitor.
    /// </summary>
    public partial class AutoCellSimulationWindow : Window
    {
        /// <summary>
        /// Fires once per successful hit when return-to-zero is checked. Its interval is set from
        /// the hold time on each hit, and Tick stops it before sending the zero so it never
        /// repeats.
        /// </summary>
        private readonly DispatcherTimer _zeroTimer = new DispatcherTimer();
        /// <summary>
        /// True while a hit or zero sequence is awaiting device calls. Both command paths check it
        /// to reject overlapping commands, and the close path polls it so its final zero waits for
        /// the current command.
        /// </summary>
        private bool _commandInProgress;
        /// <summary>
        /// Set in OnClosed. Pending finally blocks then skip SetCommandBusy so they do not touch
        /// controls of a closed window.
        /// </summary>
        private bool _windowClosed;
        /// <summary>
        /// Set on the first close attempt. In-flight commands return after their awaits when it is
        /// true, and SendZeroCommandAsync refuses to start.
        /// </summary>
        private bool _closeStarted;
        /// <summary>
        /// Lets the second, queued Close pass through the Closing handler once cleanup has
        /// finished.
        /// </summary>
        private bool _allowClose;

        public AutoCellSimulationWindow()
        {
            InitializeComponent();

            _zeroTimer.Tick += ZeroTimer_Tick;
            // The orchestrator handler is removed in OnClosed, so the service stops calling into
            // this window after it closes.
            AppServices.BleOrchestrator.ConnectionStateChanged += BleOrchestrator_ConnectionStateChanged;
            Loaded += AutoCellSimulationWindow_Loaded;
            Closing += AutoCellSimulationWindow_Closing;
        }

        private void AutoCellSimulationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshConnectionStatus();
        }

        private void BleOrchestrator_ConnectionStateChanged(object sender, BleConnectionStateEventArgs e)
        {
            // BeginInvoke queues the refresh on the UI thread instead of touching the text blocks
            // from whatever thread raised the event.
            Dispatcher.BeginInvoke((Action)RefreshConnectionStatus);
        }

        private void RefreshConnectionStatus()
        {
            var connectedCount = AppServices.BleOrchestrator.ConnectedCount;
            // Example: 1 gives "1 of 4" and "1 AutoCell connected.", and 3 gives "3 AutoCells
            // connected.".
            ConnectedCountText.Text = connectedCount + " of 4";
            ConnectionStatusText.Text = connectedCount == 0
                ? "No AutoCells connected."
                : connectedCount + " AutoCell" + (connectedCount == 1 ? string.Empty : "s") + " connected.";
        }

        private void SimulationInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // WPF can raise change events while InitializeComponent is still building the tree and
            // later-named elements are null. This guard skips the preview until every element it
            // uses exists.
            if (!IsInitialized || PressCapacityTextBox == null || PercentageSlider == null || PreviewTonnageText == null)
                return;

            UpdatePreview();
        }

        private void PercentageSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsInitialized || PercentageValueText == null || PreviewTonnageText == null)
                return;

            // The label uses Math.Round's default to-even rule, so 62.5 shows as "62%". The
            // preview and the hit still use the unrounded slider value.
            PercentageValueText.Text = ((int)Math.Round(e.NewValue)).ToString(CultureInfo.CurrentCulture) + "%";
            UpdatePreview();
        }

        private void DecreasePercentageButton_Click(object sender, RoutedEventArgs e)
        {
            AdjustPercentage(-5.0);
        }

        private void IncreasePercentageButton_Click(object sender, RoutedEventArgs e)
        {
            AdjustPercentage(5.0);
        }

        private void AdjustPercentage(double amount)
        {
            var newValue = PercentageSlider.Value + amount;
            // Clamping keeps the buttons inside the slider's own range. If Maximum were 100, then
            // 98 + 5 = 103 is set as 100. Setting Value raises ValueChanged, which updates the
            // label and the preview.
            newValue = Math.Max(PercentageSlider.Minimum, Math.Min(PercentageSlider.Maximum, newValue));
            PercentageSlider.Value = newValue;
        }

        private void VariationSetting_Changed(object sender, RoutedEventArgs e)
        {
            if (VariationAmountSlider == null || VariationValueText == null)
                return;

            // The variation controls stay disabled while a command is busy, even when the box is
            // checked, matching SetCommandBusy.
            var enabled = AddRandomVariationCheckBox.IsChecked == true && !_commandInProgress;
            VariationAmountSlider.IsEnabled = enabled;
            VariationValueText.IsEnabled = enabled;

            // The preview text is reset only when variation is switched off. Switching it on keeps
            // the last preview until the next hit.
            if (VariationPreviewText != null && AddRandomVariationCheckBox.IsChecked != true)
            {
                VariationPreviewText.Text = "Variation is disabled.";
            }
        }

        private void VariationAmountSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (VariationValueText == null)
                return;

            var value = (int)Math.Round(e.NewValue);
            // Example: 1 gives "± 1 point" and 3 gives "± 3 points".
            VariationValueText.Text = "± " + value.ToString(CultureInfo.CurrentCulture) + (value == 1 ? " point" : " points");
        }

        /// <summary>
        /// One Random instance is reused across hits, so successive draws continue one sequence.
        /// </summary>
        private readonly Random _variationRandom = new Random();

        /// <summary>
        /// Holds two independent draws, so the AutoCells and the monitor each get their own random
        /// offset per corner from the same nominal value.
        /// </summary>
        private sealed class SimulationVariationSet
        {
            public SimulationVariationSet(decimal[] autoCellPercentages, decimal[] monitorPercentages)
            {
                AutoCellPercentages = autoCellPercentages;
                MonitorPercentages = monitorPercentages;
            }

            public decimal[] AutoCellPercentages { get; private set; }
            public decimal[] MonitorPercentages { get; private set; }
        }

        private SimulationVariationSet CreateVariationSet(decimal nominalPercentage)
        {
            int maximumOffset = 0;
            if (AddRandomVariationCheckBox.IsChecked == true)
            {
                // With variation unchecked the offset stays 0, so both arrays hold the exact
                // nominal percentage four times.
                maximumOffset = (int)Math.Round(VariationAmountSlider.Value);
            }

            var autoCellPercentages = GenerateVariationPercentages(nominalPercentage, maximumOffset);
            var monitorPercentages = GenerateVariationPercentages(nominalPercentage, maximumOffset);
            return new SimulationVariationSet(autoCellPercentages, monitorPercentages);
        }

        private decimal[] GenerateVariationPercentages(decimal nominalPercentage, int maximumOffset)
        {
            var values = new decimal[4];
            for (int i = 0; i < values.Length; i++)
            {
                // Random.Next excludes its upper bound, so the +1 makes the range inclusive. An
                // offset of 3 yields a whole number from -3 to 3, added to a possibly fractional
                // nominal value.
                var randomOffset = _variationRandom.Next(-maximumOffset, maximumOffset + 1);
                var adjusted = nominalPercentage + randomOffset;
                // The clamp keeps each value inside 0–100, so a nominal 98 with an offset of +5
                // becomes 100, not 103.
                values[i] = Math.Max(0m, Math.Min(100m, adjusted));
            }
            return values;
        }

        private void ShowVariationPreview(SimulationVariationSet variationSet)
        {
            if (AddRandomVariationCheckBox.IsChecked != true)
            {
                VariationPreviewText.Text = "Variation is disabled. Exact values are being sent.";
                return;
            }

            // The "0" format rounds the requested values for display only. The arrays keep their
            // full precision.
            var autoCells = string.Join(", ", variationSet.AutoCellPercentages.Select(value => value.ToString("0", CultureInfo.CurrentCulture) + "%"));
            var monitor = string.Join(", ", variationSet.MonitorPercentages.Select(value => value.ToString("0", CultureInfo.CurrentCulture) + "%"));

            VariationPreviewText.Text =
                "AutoCells (requested): " + autoCells + Environment.NewLine +
                "Monitor (requested): " + monitor;
        }

        private void UpdatePreview()
        {
            decimal capacity;
            decimal percentage;
            string validationError;
            if (!TryReadSimulationInputs(out capacity, out percentage, out validationError))
            {
                // The validation message is dropped here. The preview shows a dash until the
                // capacity parses and is positive.
                PreviewTonnageText.Text = "—";
                return;
            }

            // This is the same formula the hit uses. A 200-ton press at 37.5% previews as "75.00
            // tons".
            decimal simulatedTonnage = capacity * percentage / 100.0m;
            PreviewTonnageText.Text = simulatedTonnage.ToString("0.00", CultureInfo.CurrentCulture) + " tons";
        }

        private bool TryReadSimulationInputs(out decimal capacity, out decimal percentage, out string validationError)
        {
            capacity = 0m;
            percentage = 0m;
            validationError = null;

            // Parsing uses the current culture, so group and decimal separators follow the system
            // settings.
            if (!decimal.TryParse(PressCapacityTextBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out capacity))
            {
                validationError = "Enter a valid press capacity.";
                return false;
            }

            if (capacity <= 0)
            {
                validationError = "Press capacity must be greater than zero.";
                return false;
            }

            // The percentage is taken from the slider without checks, so it stays inside the
            // slider's range. Only the capacity can fail here.
            percentage = (decimal)PercentageSlider.Value;
            return true;
        }

        private bool TryReadHoldSeconds(out decimal holdSeconds, out string validationError)
        {
            holdSeconds = 0m;
            validationError = null;

            if (!decimal.TryParse(HoldSecondsTextBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out holdSeconds))
            {
                validationError = "Enter a valid hold time.";
                return false;
            }

            // Both limits are inclusive: 0.1 and 300 are accepted, while 0.05 or 301 are rejected.
            if (holdSeconds < 0.1m || holdSeconds > 300.0m)
            {
                validationError = "Hold time must be between 0.1 and 300 seconds.";
                return false;
            }

            return true;
        }

        private void AutoZeroSetting_Changed(object sender, RoutedEventArgs e)
        {
            if (HoldSecondsTextBox == null)
                return;

            // SetCommandBusy applies the same rule when a command ends, so the hold box comes back
            // enabled only if the checkbox is still checked.
            HoldSecondsTextBox.IsEnabled = ReturnToZeroCheckBox.IsChecked == true;
        }

        private async Task<MonitorSimulationCommandResult> SendMonitorSimulationHitAsync(
            decimal pressCapacity,
            decimal[] cornerPercentages)
        {
            var monitor = AppServices.TonnageMonitorService;

            // Attempted is false only for a disconnected monitor. Callers treat that as skipped,
            // so it does not block the all-succeeded check the way a real failure does.
            if (!monitor.IsConnected)
            {
                return new MonitorSimulationCommandResult(
                    attempted: false,
                    succeeded: false,
                    message: "Tonnage monitor not connected; skipped.");
            }

            if (!monitor.SupportsSimulationWrites)
            {
                return new MonitorSimulationCommandResult(
                    attempted: true,
                    succeeded: false,
                    message: "The connected tonnage monitor does not support simulated peak writes.");
            }

            // Only the first four entries are used. Fewer than four is reported as a failure
            // before any indexing.
            if (cornerPercentages == null || cornerPercentages.Length < 4)
            {
                return new MonitorSimulationCommandResult(
                    attempted: true,
                    succeeded: false,
                    message: "Four monitor corner percentages are required.");
            }

            for (int i = 0; i < 4; i++)
            {
                if (cornerPercentages[i] < 0m || cornerPercentages[i] > 100m)
                {
                    return new MonitorSimulationCommandResult(
                        attempted: true,
                        succeeded: false,
                        message: "Every monitor percentage must be between 0 and 100.");
                }
            }

            // Capacity is split evenly over four corners. Example: 200 tons with corners 50, 50,
            // 60, 40 gives 50 per corner, channels 25, 25, 30, 20, and a total of 100.
            decimal perCornerCapacity = pressCapacity / 4.0m;
            decimal channel0 = perCornerCapacity * cornerPercentages[0] / 100.0m;
            decimal channel1 = perCornerCapacity * cornerPercentages[1] / 100.0m;
            decimal channel2 = perCornerCapacity * cornerPercentages[2] / 100.0m;
            decimal channel3 = perCornerCapacity * cornerPercentages[3] / 100.0m;
            decimal total = channel0 + channel1 + channel2 + channel3;

            try
            {
                // Decimals become doubles at the service boundary. The total goes first and is the
                // value the message labels CH0. An exception becomes a failed result instead of
                // propagating.
                await monitor.WriteSimulatedPeaksAsync((double)total, (double)channel0, (double)channel1, (double)channel2, (double)channel3);
                return new MonitorSimulationCommandResult(
                    attempted: true,
                    succeeded: true,
                    message: "Tonnage-monitor simulated peak command sent (CH0 = " + total.ToString("0.00", CultureInfo.CurrentCulture) + " tons).");
            }
            catch (Exception ex)
            {
                return new MonitorSimulationCommandResult(
                    attempted: true,
                    succeeded: false,
                    message: "Tonnage-monitor simulated peak command failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the same connection and capability gating as the hit, but has no percentages to
        /// validate.
        /// </summary>
        private async Task<MonitorSimulationCommandResult> ClearMonitorSimulationAsync()
        {
            var monitor = AppServices.TonnageMonitorService;

            if (!monitor.IsConnected)
            {
                return new MonitorSimulationCommandResult(
                    attempted: false,
                    succeeded: false,
                    message: "Tonnage monitor not connected; skipped.");
            }

            if (!monitor.SupportsSimulationWrites)
            {
                return new MonitorSimulationCommandResult(
                    attempted: true,
                    succeeded: false,
                    message: "The connected tonnage monitor does not support simulated peak writes.");
            }

            try
            {
                await monitor.ClearSimulatedPeaksAsync();
                return new MonitorSimulationCommandResult(
                    attempted: true,
                    succeeded: true,
                    message: "Tonnage-monitor zero command sent.");
            }
            catch (Exception ex)
            {
                return new MonitorSimulationCommandResult(
                    attempted: true,
                    succeeded: false,
                    message: "Tonnage-monitor zero command failed: " + ex.Message);
            }
        }

        private async void TriggerHitButton_Click(object sender, RoutedEventArgs e)
        {
            if (_commandInProgress)
                return;

            decimal capacity;
            decimal percentage;
            string validationError;
            // Every validation runs before any state changes, so an invalid value leaves the
            // timer, controls and outputs untouched.
            if (!TryReadSimulationInputs(out capacity, out percentage, out validationError))
            {
                MessageBox.Show(this, validationError, "Invalid Simulation Value", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            decimal holdSeconds = 0m;
            if (ReturnToZeroCheckBox.IsChecked == true && !TryReadHoldSeconds(out holdSeconds, out validationError))
            {
                MessageBox.Show(this, validationError, "Invalid Hold Time", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var variationSet = CreateVariationSet(percentage);

            // The requested values are shown before sending, so they stay visible even if the
            // command fails.
            ShowVariationPreview(variationSet);

            // Stopping the timer first means a pending auto-zero from an earlier hit cannot fire
            // during this command.
            _zeroTimer.Stop();
            SetCommandBusy(true);
            StatusText.Text = "Sending simulated hit to AutoCells and tonnage monitor...";

            try
            {
                decimal simulatedTonnage = capacity * percentage / 100.0m;

                // The connected count is read once. With no AutoCells the step is reported as
                // skipped, not failed.
                bool autoCellsAttempted = AppServices.BleOrchestrator.ConnectedCount > 0;
                IList<BleDemoCommandResult> autoCellResults = null;
                int autoCellSuccessCount = 0;
                string autoCellSummary;
                if (autoCellsAttempted)
                {
                    try
                    {
                        autoCellResults = await AppServices.BleOrchestrator.SendSimulationPercentagesToAllAsync(
                            variationSet.AutoCellPercentages);
                        autoCellSuccessCount = autoCellResults.Count(result => result.Succeeded);
                        autoCellSummary = BuildCommandResultSummary("AutoCell hit", autoCellResults);
                    }
                    catch (Exception ex)
                    {
                        // On an exception autoCellResults stays null. That makes allSucceeded
                        // false even if the monitor later succeeds.
                        autoCellSummary = "AutoCell hit command failed: " + ex.Message;
                    }
                }
                else
                {
                    autoCellSummary = "No AutoCells connected; skipped.";
                }

                // The window may have begun closing during the await. Returning here skips all UI
                // updates, while the finally still runs.
                if (_windowClosed || _closeStarted)
                    return;

                var monitorResult = await SendMonitorSimulationHitAsync(capacity, variationSet.MonitorPercentages);
                if (_windowClosed || _closeStarted)
                    return;

                // Example: 3 of 4 AutoCells succeed and the monitor is disconnected. Then any is
                // true and all is false, so the output gets the "- partial" suffix.
                bool anyCommandSucceeded = autoCellSuccessCount > 0 || monitorResult.Succeeded;
                bool allSucceeded = anyCommandSucceeded
                    && (!autoCellsAttempted || (autoCellResults != null && autoCellSuccessCount == autoCellResults.Count))
                    && (!monitorResult.Attempted || monitorResult.Succeeded);

                string combinedStatus = autoCellSummary + " " + monitorResult.Message;

                // The animation, output and optional timer change only if at least one device
                // accepted the hit. A total failure only reports and shows a dialog.
                if (anyCommandSucceeded)
                {
                    PressAnimation.AnimateHit();
                    CurrentOutputText.Text = simulatedTonnage.ToString("0.00", CultureInfo.CurrentCulture) + " tons (" + percentage.ToString("0.00", CultureInfo.CurrentCulture) + "%)" + (allSucceeded ? string.Empty : " - partial");

                    if (ReturnToZeroCheckBox.IsChecked == true)
                    {
                        // holdSeconds was validated only when the checkbox was checked, and the
                        // same condition gates its use here. The checkbox cannot change in between
                        // because it is disabled while busy.
                        _zeroTimer.Interval = TimeSpan.FromSeconds((double)holdSeconds);
                        _zeroTimer.Start();
                        StatusText.Text = combinedStatus + " Returning to zero after " + holdSeconds.ToString("0.##", CultureInfo.CurrentCulture) + " seconds.";
                    }
                    else
                    {
                        StatusText.Text = combinedStatus + " Values remain active until Set to Zero is selected.";
                    }
                }
                else
                {
                    StatusText.Text = combinedStatus;
                    MessageBox.Show(this, combinedStatus, "Simulation Command Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                if (!_windowClosed)
                {
                    // Runs even on the early returns above, so the busy flag is cleared unless the
                    // window has already closed.
                    SetCommandBusy(false);
                }
            }
        }

        private async void SetZeroButton_Click(object sender, RoutedEventArgs e)
        {
            await SendZeroCommandAsync(automatic: false);
        }

        /// <summary>
        /// Stopping first makes the auto-zero fire once. If another command is busy at that moment,
        /// SendZeroCommandAsync returns and this zero is dropped.
        /// </summary>
        private async void ZeroTimer_Tick(object sender, EventArgs e)
        {
            _zeroTimer.Stop();
            await SendZeroCommandAsync(automatic: true);
        }

        private async Task SendZeroCommandAsync(bool automatic)
        {
            // Unlike a hit, a zero is also refused once closing has begun. The close path sends
            // its own zero commands directly instead of calling this method.
            if (_commandInProgress || _windowClosed || _closeStarted)
                return;

            SetCommandBusy(true);
            StatusText.Text = automatic
                ? "Returning AutoCells and tonnage monitor to zero..."
                : "Sending zero commands to AutoCells and tonnage monitor...";

            try
            {
                bool autoCellsAttempted = AppServices.BleOrchestrator.ConnectedCount > 0;
                IList<BleDemoCommandResult> autoCellResults = null;
                int autoCellSuccessCount = 0;
                string autoCellSummary;
                if (autoCellsAttempted)
                {
                    try
                    {
                        autoCellResults = await AppServices.BleOrchestrator.ClearSimulationOnAllAsync();
                        autoCellSuccessCount = autoCellResults.Count(result => result.Succeeded);
                        autoCellSummary = BuildCommandResultSummary("AutoCell zero", autoCellResults);
                    }
                    catch (Exception ex)
                    {
                        autoCellSummary = "AutoCell zero command failed: " + ex.Message;
                    }
                }
                else
                {
                    autoCellSummary = "No AutoCells connected; skipped.";
                }

                if (_windowClosed || _closeStarted)
                    return;

                var monitorResult = await ClearMonitorSimulationAsync();
                if (_windowClosed || _closeStarted)
                    return;

                bool anyCommandSucceeded = autoCellSuccessCount > 0 || monitorResult.Succeeded;
                bool allSucceeded = anyCommandSucceeded
                    && (!autoCellsAttempted || (autoCellResults != null && autoCellSuccessCount == autoCellResults.Count))
                    && (!monitorResult.Attempted || monitorResult.Succeeded);

                string combinedStatus = autoCellSummary + " " + monitorResult.Message;

                // Full success resets the local display. A partial result stops the timer and
                // marks the output "Mixed / unknown". Total failure only reports, with a dialog
                // only for a manual zero.
                if (anyCommandSucceeded && allSucceeded)
                {
                    SetLocalOutputToZero(combinedStatus);
                }
                else if (anyCommandSucceeded)
                {
                    _zeroTimer.Stop();
                    CurrentOutputText.Text = "Mixed / unknown";
                    StatusText.Text = combinedStatus;
                }
                else
                {
                    StatusText.Text = combinedStatus;
                    if (!automatic)
                    {
                        MessageBox.Show(this, combinedStatus, "Zero Command Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            finally
            {
                if (!_windowClosed)
                {
                    SetCommandBusy(false);
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static string BuildCommandResultSummary(string commandDescription, IList<BleDemoCommandResult> results)
        {
            // Example: 4 results with 3 successes gives "AutoCell hit sent to 3 of 4 AutoCells."
            // followed by each failed device's name and error. A null list gives "0 of 0
            // AutoCells." with no failure part.
            int total = results == null ? 0 : results.Count;
            int success = results == null ? 0 : results.Count(result => result.Succeeded);
            string summary = commandDescription + " sent to " + success + " of " + total + " AutoCell" + (total == 1 ? string.Empty : "s") + ".";

            if (results == null)
                return summary;

            var failures = results
                .Where(result => !result.Succeeded)
                .Select(result => result.DeviceName + ": " + result.ErrorMessage)
                .ToArray();

            if (failures.Length > 0)
            {
                summary += " Failed: " + string.Join("; ", failures);
            }

            return summary;
        }

        private void SetCommandBusy(bool busy)
        {
            // This is the one place the busy flag and the control states change together. On
            // release, the dependent controls are recomputed from their checkboxes, not simply
            // re-enabled.
            _commandInProgress = busy;
            TriggerHitButton.IsEnabled = !busy;
            SetZeroButton.IsEnabled = !busy;
            PressCapacityTextBox.IsEnabled = !busy;
            PercentageSlider.IsEnabled = !busy;
            DecreasePercentageButton.IsEnabled = !busy;
            IncreasePercentageButton.IsEnabled = !busy;
            ReturnToZeroCheckBox.IsEnabled = !busy;
            HoldSecondsTextBox.IsEnabled = !busy && ReturnToZeroCheckBox.IsChecked == true;
            AddRandomVariationCheckBox.IsEnabled = !busy;
            bool variationEnabled = !busy && AddRandomVariationCheckBox.IsChecked == true;
            VariationAmountSlider.IsEnabled = variationEnabled;
            VariationValueText.IsEnabled = variationEnabled;
        }

        private void SetLocalOutputToZero(string statusMessage)
        {
            // Stopping the timer keeps a pending auto-zero from firing after a manual or automatic
            // zero has already reset the display.
            _zeroTimer.Stop();
            PressAnimation.ResetPress();
            CurrentOutputText.Text = "0.00 tons (0.00%)";
            StatusText.Text = statusMessage;
        }

        private async void AutoCellSimulationWindow_Closing(object sender, CancelEventArgs e)
        {
            if (_allowClose)
                return;

            // Every close is cancelled until cleanup finishes. Extra close attempts during cleanup
            // are cancelled and ignored.
            e.Cancel = true;

            if (_closeStarted)
                return;

            _closeStarted = true;
            _zeroTimer.Stop();
            // Disabling the window blocks new hits or zeros while the final zero commands are
            // sent.
            IsEnabled = false;
            StatusText.Text = "Returning AutoCells and tonnage monitor to zero before closing...";

            try
            {
                // If a command is already in flight, let it settle before issuing the
                // final zero so two commands are never interleaved.
                while (_commandInProgress)
                {
                    // Polls every 50 ms. The in-flight command sees _closeStarted after its next
                    // await, returns, and its finally clears the busy flag.
                    await Task.Delay(50);
                }

                // Stopped again after the wait, so no timer tick can send a zero alongside the
                // final one.
                _zeroTimer.Stop();

                try
                {
                    // Each device group is cleared inside its own try, so an AutoCell failure
                    // still lets the monitor be cleared.
                    if (AppServices.BleOrchestrator.ConnectedCount > 0)
                    {
                        await AppServices.BleOrchestrator.ClearSimulationOnAllAsync();
                    }
                }
                catch
                {
                }

                try
                {
                    await ClearMonitorSimulationAsync();
                }
                catch
                {
                }
            }
            catch
            {
                // Closing must never be blocked by a simulation cleanup exception.
            }
            finally
            {
                _allowClose = true;
                // The real close is queued at idle priority instead of being called while the
                // window is still handling its Closing event. _allowClose lets it through.
                Dispatcher.BeginInvoke((Action)(() => Close()), DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Attempted separates skipped from failed. Message is never null, so the status
        /// concatenation always has text.
        /// </summary>
        private sealed class MonitorSimulationCommandResult
        {
            public MonitorSimulationCommandResult(bool attempted, bool succeeded, string message)
            {
                Attempted = attempted;
                Succeeded = succeeded;
                Message = message ?? string.Empty;
            }

            public bool Attempted { get; private set; }
            public bool Succeeded { get; private set; }
            public string Message { get; private set; }
        }

        protected override void OnClosed(EventArgs e)
        {
            // The flags are set before anything else, so any continuation still pending sees the
            // window as closed and leaves its controls alone. The Closing handler and the service
            // subscription are also removed.
            _windowClosed = true;
            _zeroTimer.Stop();
            _zeroTimer.Tick -= ZeroTimer_Tick;
            Closing -= AutoCellSimulationWindow_Closing;
            AppServices.BleOrchestrator.ConnectionStateChanged -= BleOrchestrator_ConnectionStateChanged;
            base.OnClosed(e);
        }
    }
}
