/*
 * Sets up a calibration draft before hits are recorded. It lets the user choose where
 * tonnage-monitor and load-cell readings come from, opens the three info dialogs, launches the
 * compare dialog, and saves the draft as a named session. All state lives in AppServices
 * (CurrentCalibration, the session id and name, and the device services), and the window re-reads
 * it on every refresh instead of caching it. RefreshCompletionIndicators is the hub: it runs on
 * load, on each activation, after each child dialog closes and after a reading-source change. Each
 * run recomputes the button checkmarks, the per-source status, whether Start is enabled, and the
 * status line.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ForceView.Bluetooth;
using ForceView.Models;
using ForceView.Services;

namespace ForceView
{
    public partial class NewCalibrationWindow : Window
    {
        /// <summary>
        /// True only while LoadReadingSourceSelections is writing the radio buttons. Setting
        /// IsChecked raises Checked, and ReadingSource_Checked returns early on this flag so it
        /// does not write a half-updated pair of choices back into the draft.
        /// </summary>
        private bool _loadingSourceSelections;

        public NewCalibrationWindow()
        {
            InitializeComponent();

            // Defaults are applied only when this constructor created the draft. A draft that
            // already existed keeps the reading sources stored in it.
            bool startedNewSession = false;

            if (AppServices.CurrentCalibration == null)
            {
                AppServices.BeginNewCalibration();
                startedNewSession = true;
            }

            if (startedNewSession)
            {
                // Defaults come from live device state at construction time. ConnectedDevice is
                // chosen for each source whose device is ready right now, and ManualEntry
                // otherwise.
                this.ApplyInitialReadingSourceDefaults();
            }

            // Activated re-runs the refresh whenever the window regains focus, so device changes
            // made while it was inactive update the status and the Start button.
            this.Loaded += this.NewCalibrationWindow_Loaded;
            this.Activated += this.NewCalibrationWindow_Activated;

        }

        private void NewCalibrationWindow_Loaded(
            object sender,
            RoutedEventArgs e)
        {
            // The radio buttons are loaded first so they show the draft's sources, then the
            // refresh derives readiness from those same draft values.
            this.LoadReadingSourceSelections();
            this.RefreshCompletionIndicators();
            this.UpdateSaveButtonCaption();
        }

        private void UpdateSaveButtonCaption()
        {
            // The caption depends only on whether a session id exists. A blank id means the draft
            // has no saved session yet; after a successful save, SetCurrentSessionIdentity
            // supplies an id and the caption becomes "Save Changes".
            SaveForLaterButton.Content = string.IsNullOrWhiteSpace(
                AppServices.CurrentCalibrationSessionId)
                    ? "Save for Later"
                    : "Save Changes";
        }
        private void ApplyInitialReadingSourceDefaults()
        {
            CalibrationDraft calibration =
                AppServices.CurrentCalibration;

            if (calibration == null)
            {
                return;
            }

            // The two sources are decided independently. For example, a ready monitor with
            // unassigned AutoCells gives ConnectedDevice for the monitor and ManualEntry for the
            // load cells.
            calibration.TonnageMonitorReadingSource =
                this.IsConnectedMonitorReady()
                    ? CalibrationReadingSource.ConnectedDevice
                    : CalibrationReadingSource.ManualEntry;

            calibration.LoadCellReadingSource =
                this.AreAutoCellsReady()
                    ? CalibrationReadingSource.ConnectedDevice
                    : CalibrationReadingSource.ManualEntry;
        }

        private void LoadReadingSourceSelections()
        {
            CalibrationDraft calibration =
                AppServices.CurrentCalibration;

            if (calibration == null)
            {
                return;
            }

            // The flag is cleared in finally so an exception cannot leave ReadingSource_Checked
            // ignoring every later click.
            _loadingSourceSelections = true;

            try
            {
                // Both buttons of each pair are set from the same draft value, so the pair matches
                // the stored choice.
                ConnectedMonitorRadioButton.IsChecked = calibration.TonnageMonitorReadingSource == CalibrationReadingSource.ConnectedDevice;
                ManualMonitorRadioButton.IsChecked = calibration.TonnageMonitorReadingSource == CalibrationReadingSource.ManualEntry;

                ConnectedLoadCellsRadioButton.IsChecked = calibration.LoadCellReadingSource == CalibrationReadingSource.ConnectedDevice;
                ManualLoadCellsRadioButton.IsChecked = calibration.LoadCellReadingSource == CalibrationReadingSource.ManualEntry;
            }
            finally
            {
                _loadingSourceSelections = false;
            }
        }

        private void ReadingSource_Checked(
            object sender,
            RoutedEventArgs e)
        {
            // Ignores the Checked events caused by LoadReadingSourceSelections itself.
            if (_loadingSourceSelections)
            {
                return;
            }

            CalibrationDraft calibration =
                AppServices.CurrentCalibration;

            if (calibration == null)
            {
                return;
            }

            // Both sources are re-read from the two Connected buttons whichever button fired, so
            // one handler can serve all four buttons. A null or false IsChecked maps to
            // ManualEntry.
            calibration.TonnageMonitorReadingSource =
                ConnectedMonitorRadioButton.IsChecked == true
                    ? CalibrationReadingSource.ConnectedDevice
                    : CalibrationReadingSource.ManualEntry;

            calibration.LoadCellReadingSource =
                ConnectedLoadCellsRadioButton.IsChecked == true
                    ? CalibrationReadingSource.ConnectedDevice
                    : CalibrationReadingSource.ManualEntry;

            // Refreshes so the Start button and status text follow the new choice immediately.
            this.RefreshCompletionIndicators();
        }

        private void CustomerPressInfoButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal, so the refresh below runs only after it closes and picks up any
            // change it made to the draft.
            CustomerPressInfoWindow window = new CustomerPressInfoWindow();
            window.Owner = this;
            window.ShowDialog();

            this.RefreshCompletionIndicators();
        }

        private void TonnageMonitorButton_Click(object sender, RoutedEventArgs e)
        {
            TonnageMonitorInfoWindow window = new TonnageMonitorInfoWindow();
            window.Owner = this;
            window.ShowDialog();

            this.RefreshCompletionIndicators();
        }

        private void LoadCellInfoButton_Click(object sender, RoutedEventArgs e)
        {
            LoadCellInfoWindow window = new LoadCellInfoWindow();
            window.Owner = this;
            window.ShowDialog();

            this.RefreshCompletionIndicators();
        }

        /// <summary>
        /// Completion (the checkmarks) and readiness (the Start button) are separate. Customer info
        /// counts as complete with a non-blank Company, and monitor info with both Manufacturer and
        /// Model non-blank. Load-cell info counts as complete when Completed is set and there are
        /// exactly four cells. A null draft makes everything incomplete and not ready.
        /// </summary>
        private void RefreshCompletionIndicators()
        {
            CalibrationDraft calibration =
                AppServices.CurrentCalibration;

            bool customerComplete =
                calibration != null &&
                calibration.CustomerPressInfo != null &&
                !string.IsNullOrWhiteSpace(
                    calibration.CustomerPressInfo.Company);

            bool monitorComplete =
                calibration != null &&
                calibration.TonnageMonitorInfo != null &&
                !string.IsNullOrWhiteSpace(
                    calibration.TonnageMonitorInfo.Manufacturer) &&
                !string.IsNullOrWhiteSpace(
                    calibration.TonnageMonitorInfo.Model);

            // Exactly four entries are required. For example, Completed set with only three cells
            // is still shown without a checkmark.
            bool loadCellsComplete =
                calibration != null &&
                calibration.LoadCellInfo != null &&
                calibration.LoadCellInfo.Completed &&
                calibration.LoadCellInfo.Cells != null &&
                calibration.LoadCellInfo.Cells.Length == 4;

            this.CustomerPressInfoButton.Content =
                customerComplete
                    ? "Customer / Press Info  ✓"
                    : "Customer / Press Info";

            this.TonnageMonitorButton.Content =
                monitorComplete
                    ? "Tonnage Monitor  ✓"
                    : "Tonnage Monitor";

            this.LoadCellInfoButton.Content =
                loadCellsComplete
                    ? "Load Cell Info  ✓"
                    : "Load Cell Info";

            bool monitorSourceReady =
                this.IsTonnageMonitorSourceReady();

            bool loadCellSourceReady =
                this.IsLoadCellSourceReady();

            this.UpdateReadingSourceStatus();

            // Start is gated only on the two reading sources; missing equipment or customer info
            // does not block it.
            this.StartCalibrationButton.IsEnabled =
                monitorSourceReady &&
                loadCellSourceReady;

            // Messages are checked in priority order: monitor source, then load-cell source, then
            // incomplete info, then complete. For example, a ready monitor with an unassigned
            // AutoCell shows the load-cell message even if all info is also incomplete.
            if (!monitorSourceReady)
            {
                this.StatusText.Text =
                    "Connect a tonnage monitor or choose manual monitor entry.";
            }
            else if (!loadCellSourceReady)
            {
                this.StatusText.Text =
                    "Connect and assign the AutoCells or choose manual load cell entry.";
            }
            else if (!customerComplete ||
                     !monitorComplete ||
                     !loadCellsComplete)
            {
                this.StatusText.Text =
                    "Ready to record hits. Equipment and customer information can be completed afterward.";
            }
            else
            {
                this.StatusText.Text =
                    "Calibration setup is complete.";
            }
        }

        /// <summary>
        /// ManualEntry always counts as ready. ConnectedDevice needs a live monitor. A null draft
        /// gives false, which disables Start.
        /// </summary>
        private bool IsTonnageMonitorSourceReady()
        {
            CalibrationDraft calibration =
                AppServices.CurrentCalibration;

            if (calibration == null)
            {
                return false;
            }

            if (calibration.TonnageMonitorReadingSource == CalibrationReadingSource.ManualEntry)
            {
                return true;
            }

            return this.IsConnectedMonitorReady();
        }

        /// <summary>
        /// All three conditions must hold: connected, protocol identified (not Unknown), and a last
        /// reading present. This check does not use the draft, so the constructor can call it
        /// before any reading source is set.
        /// </summary>
        private bool IsConnectedMonitorReady()
        {
            TonnageMonitorService monitor = AppServices.TonnageMonitorService;

            return
                monitor.IsConnected &&
                monitor.ProtocolType != TonnageMonitorProtocolType.Unknown &&
                monitor.LastReading != null;
        }

        /// <summary>
        /// Same pattern as the monitor check: ManualEntry is ready, ConnectedDevice requires
        /// AreAutoCellsReady, and a null draft gives false.
        /// </summary>
        private bool IsLoadCellSourceReady()
        {
            CalibrationDraft calibration =
                AppServices.CurrentCalibration;

            if (calibration == null)
            {
                return false;
            }

            if (calibration.LoadCellReadingSource == CalibrationReadingSource.ManualEntry)
            {
                return true;
            }

            return this.AreAutoCellsReady();
        }

        private bool AreAutoCellsReady()
        {
            int connectedCount =
                AppServices.BleOrchestrator.ConnectedCount;

            // Without this early exit, zero connected cells would give 0 assigned equal to 0
            // connected and report ready.
            if (connectedCount == 0)
            {
                return false;
            }

            // Ready only when the count of connected cells with a corner other than Unassigned equals
            // the connected count. For example, 3 connected with 2 assigned gives 2 ≠ 3, so not
            // ready.
            return AppServices.CornerStore
                .GetAll()
                .Count(pair =>
                    pair.Value != Corner.Unassigned &&
                    AppServices.BleOrchestrator.IsConnected(pair.Key)) == connectedCount;
        }

        /// <summary>
        /// Each source shows one of three texts: the manual-entry note, a "Ready" description, or
        /// what is missing. A null draft clears both texts.
        /// </summary>
        private void UpdateReadingSourceStatus()
        {
            CalibrationDraft calibration =
                AppServices.CurrentCalibration;

            if (calibration == null)
            {
                this.MonitorSourceStatusText.Text = string.Empty;
                this.LoadCellSourceStatusText.Text = string.Empty;
                return;
            }

            if (calibration.TonnageMonitorReadingSource == CalibrationReadingSource.ManualEntry)
            {
                this.MonitorSourceStatusText.Text =
                    "Tonnage monitor values will be entered on the calibration screen.";
            }
            else if (this.IsConnectedMonitorReady())
            {
                TonnageMonitorService monitor =
                    AppServices.TonnageMonitorService;

                this.MonitorSourceStatusText.Text =
                    "Ready: " +
                    GetMonitorDescription(monitor) +
                    ".";
            }
            else
            {
                this.MonitorSourceStatusText.Text =
                    "No connected monitor with a current reading is available.";
            }

            if (calibration.LoadCellReadingSource == CalibrationReadingSource.ManualEntry)
            {
                this.LoadCellSourceStatusText.Text =
                    "Load cell values will be entered on the calibration screen.";
            }
            else if (this.AreAutoCellsReady())
            {
                // ConnectedCount equals the assigned count here, because AreAutoCellsReady just
                // required them to match. For example, 1 gives "Ready: 1 assigned AutoCell." and 4
                // gives "Ready: 4 assigned AutoCells."
                int count =
                    AppServices.BleOrchestrator.ConnectedCount;

                this.LoadCellSourceStatusText.Text =
                    "Ready: " +
                    count +
                    " assigned AutoCell" +
                    (count == 1 ? String.Empty : "s") +
                    ".";
            }
            else
            {
                this.LoadCellSourceStatusText.Text =
                    "Every connected AutoCell must have a corner assignment.";
            }
        }


        /// <summary>
        /// Builds "name (protocol)". A blank device name becomes "connected monitor", and protocol
        /// values other than Rv1 and Rv2 show "unknown protocol". For example, a blank name with
        /// Rv2 gives "connected monitor (RV2)".
        /// </summary>
        private static string GetMonitorDescription(
            TonnageMonitorService monitor)
        {
            string name =
                string.IsNullOrWhiteSpace(
                    monitor.ConnectedDeviceName)
                        ? "connected monitor"
                        : monitor.ConnectedDeviceName;

            var protocolText = "unknown protocol";

            if (monitor.ProtocolType == TonnageMonitorProtocolType.Rv2)
            {
                protocolText = "RV2";
            }
            else if (
                        monitor.ProtocolType == TonnageMonitorProtocolType.Rv1)
            {
                protocolText = "RV1";
            }

            return name + " (" + protocolText + ")";
        }


        private void NewCalibrationWindow_Activated(object sender, EventArgs e)
        {
            this.RefreshCompletionIndicators();
        }

        private void StartCalibrationButton_Click(object sender, RoutedEventArgs e)
        {
            CalibrationCompareWindow window = new CalibrationCompareWindow();
            window.Owner = this;

            // Only a true DialogResult updates the status text, after the refresh so it stays on
            // screen. The indicators are refreshed either way, because the compare window may
            // have changed the draft.
            bool? result = window.ShowDialog();

            this.RefreshCompletionIndicators();

            if (result == true)
            {
                StatusText.Text = "Calibration readings recorded.";
            }
        }

        private void SaveForLaterButton_Click(object sender, RoutedEventArgs e)
        {
            // The success flag is not needed here, because the save method shows all feedback
            // itself.
            this.SaveCurrentCalibrationForLater();
        }

        /// <summary>
        /// Returns true only when the session manager saved the draft. It returns false when there
        /// is no draft, when the draft has no data, when the name dialog is cancelled, or when
        /// saving throws, and each of these cases shows a message except the cancel.
        /// </summary>
        private bool SaveCurrentCalibrationForLater()
        {
            var calibration = AppServices.CurrentCalibration;

            if (calibration == null)
            {
                MessageBox.Show(
                    this,
                    "No calibration session is currently active.",
                    "Save for Later",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return false;
            }

            if (!HasAnyCalibrationData(calibration))
            {
                MessageBox.Show(
                    this,
                    "Enter some calibration information before saving.",
                    "Save for Later",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return false;
            }

            // The id may be blank on the first save. It is passed to Save unchanged, and the id
            // that Save returns is the one stored afterwards.
            string existingSessionId =
                AppServices.CurrentCalibrationSessionId;

            string sessionName =
                AppServices.CurrentCalibrationSessionName;

            // The name dialog appears only while no name is stored. After a successful save the
            // returned name is kept, so later saves go straight to Save.
            if (string.IsNullOrWhiteSpace(sessionName))
            {
                var dialog = new SaveCalibrationSessionWindow(
                    CreateSuggestedSessionName(calibration));

                dialog.Owner = this;

                bool? result = dialog.ShowDialog();

                // Both false and null (dialog closed) abort without saving.
                if (result != true)
                {
                    return false;
                }

                sessionName = dialog.SessionName;
            }

            try
            {
                var sessionInfo =
                    AppServices.CalibrationSessionManager.Save(
                        calibration,
                        existingSessionId,
                        sessionName);

                // Storing the returned identity means the next save passes this id and name. It
                // also makes UpdateSaveButtonCaption switch to "Save Changes".
                AppServices.SetCurrentSessionIdentity(
                    sessionInfo.SessionId,
                    sessionInfo.SessionName);

                this.StatusText.Text =
                    "Calibration saved as \"" +
                    sessionInfo.SessionName +
                    "\".";

                this.UpdateSaveButtonCaption();

                return true;
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    this,
                    "Unable to save the calibration:\n\n" +
                    exception.Message,
                    "Save for Later",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return false;
            }
        }

        /// <summary>
        /// A draft has data if any listed text field is non-blank, PlacementMask is nonzero,
        /// Completed is set, any cell has a type, capacity or serial number, or at least one hit is
        /// recorded. Reading-source choices are not counted, so a fresh draft holding only defaults
        /// is refused.
        /// </summary>
        private static bool HasAnyCalibrationData(
            CalibrationDraft draft)
        {
            if (draft == null)
            {
                return false;
            }

            CustomerPressInfo customer = draft.CustomerPressInfo;

            if (customer != null)
            {
                string[] values =
                {
            customer.Company,
            customer.Address,
            customer.City,
            customer.State,
            customer.Zip,
            customer.Contact,
            customer.Phone,
            customer.ServiceOrder,
            customer.CalibratedBy,
            customer.PressManufacturer,
            customer.PressNumber,
            customer.PressModel,
            customer.PressCapacity
        };

                if (values.Any(value =>
                    !string.IsNullOrWhiteSpace(value)))
                {
                    return true;
                }
            }

            TonnageMonitorInfo monitor = draft.TonnageMonitorInfo;

            if (monitor != null)
            {
                string[] values =
                {
            monitor.Manufacturer,
            monitor.Model,
            monitor.SerialNumber,
            monitor.StatusUponArrival,
            monitor.Notes,
            monitor.OtherSettings
        };

                if (values.Any(value =>
                    !string.IsNullOrWhiteSpace(value)))
                {
                    return true;
                }
            }

            LoadCellInfo loadCells = draft.LoadCellInfo;

            if (loadCells != null)
            {
                if (loadCells.PlacementMask != 0 ||
                    loadCells.Completed ||
                    !string.IsNullOrWhiteSpace(loadCells.MonitorLocation) ||
                    !string.IsNullOrWhiteSpace(loadCells.OpeningSdau) ||
                    !string.IsNullOrWhiteSpace(loadCells.ShutHeightAdjustment) ||
                    !string.IsNullOrWhiteSpace(loadCells.StackupSource) ||
                    !string.IsNullOrWhiteSpace(loadCells.XDimensionTypical) ||
                    !string.IsNullOrWhiteSpace(loadCells.YDimensionTypical))
                {
                    return true;
                }

                if (loadCells.Cells != null)
                {
                    foreach (LoadCellEntry cell in loadCells.Cells)
                    {
                        // Null cell entries are skipped rather than counted.
                        if (cell != null &&
                            (!string.IsNullOrWhiteSpace(cell.Type) ||
                             !string.IsNullOrWhiteSpace(cell.CapacityTons) ||
                             !string.IsNullOrWhiteSpace(cell.SerialNumber)))
                        {
                            return true;
                        }
                    }
                }
            }

            return draft.HitRecords != null && draft.HitRecords.Count > 0;
        }

        /// <summary>
        /// Joins the non-blank parts with " - ", so the result looks like "&lt;company&gt; - Press
        /// &lt;number&gt; - &lt;today as yyyy-MM-dd&gt;". A blank company or press number is simply
        /// dropped; for example, with only a press number "7" the name is "Press 7 - &lt;date&gt;".
        /// </summary>
        private static string CreateSuggestedSessionName(
                CalibrationDraft draft)
        {
            string company =
                draft != null && draft.CustomerPressInfo != null
                    ? draft.CustomerPressInfo.Company
                    : string.Empty;

            string pressNumber =
                draft != null && draft.CustomerPressInfo != null
                    ? draft.CustomerPressInfo.PressNumber
                    : string.Empty;

            string[] parts =
            {
        company,
        string.IsNullOrWhiteSpace(pressNumber)
            ? string.Empty
            : "Press " + pressNumber,
        DateTime.Now.ToString("yyyy-MM-dd")
    };

            string
                suggestedName = string.Join(" - ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));

            if (!string.IsNullOrWhiteSpace(suggestedName))
            {
                return suggestedName;
            }

            return "Calibration " + DateTime.Now.ToString("yyyy-MM-dd");
        }
    }
}
