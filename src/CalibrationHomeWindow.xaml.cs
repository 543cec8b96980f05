/*
 * Lets the user start a new calibration, or open, load the first-listed, or delete saved
 * calibration sessions, and shows whether connected AutoCells are ready. Each button handler reads
 * the session list from the shared session manager, may ask for a choice through the picker or a
 * confirmation box, then updates the app-wide current calibration through AppServices before
 * opening a modal calibration window. RefreshStatus rebuilds the connection count, corner list,
 * readiness text and button states from the BLE orchestrator and corner store. It runs on load, on
 * activation, after each action and on each connection change.
 */
using System;
using System.Windows;
using ForceView.Services;
using ForceView.Bluetooth;
using System.Linq;

namespace ForceView
{
    /// <summary>
    /// Small launch window for the calibration feature.
    /// </summary>
    public partial class CalibrationHomeWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the CalibrationHomeWindow class.
        /// </summary>
        public CalibrationHomeWindow()
        {
            InitializeComponent();
            // The orchestrator outlives this window, so this subscription must be removed in
            // OnClosed or the window stays referenced and keeps refreshing after it closes.
            AppServices.BleOrchestrator.ConnectionStateChanged += BleOrchestrator_ConnectionStateChanged;
            Loaded += CalibrationHomeWindow_Loaded;
            Activated += CalibrationHomeWindow_Activated;
        }

        private void CalibrationHomeWindow_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshStatus();
        }

        /// <summary>
        /// Activation also refreshes, so the status catches up when focus returns from another
        /// window or a closed dialog.
        /// </summary>
        private void CalibrationHomeWindow_Activated(object sender, EventArgs e)
        {
            RefreshStatus();
        }

        private void NewCalibrationButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult confirmation = MessageBox.Show(this,
                "Begin a new calibration?\n\nAny unsaved calibration data currently in memory will be cleared.",
                "New Calibration",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Only an explicit Yes goes on, because the prompt warns that in-memory calibration
            // data will be cleared.
            if (confirmation != MessageBoxResult.Yes)
            {
                return;
            }

            AppServices.BeginNewCalibration();

            NewCalibrationWindow calibrationWindow = new NewCalibrationWindow { Owner = this };
            calibrationWindow.ShowDialog();

            // Refreshes after the modal dialog returns, since connections and corner assignments
            // may have changed while it was open.
            RefreshStatus();
        }

        private void OpenCalibrationButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sessions = AppServices.CalibrationSessionManager.GetSessions();
                // An empty list can happen even with the button enabled if sessions were removed
                // since the last refresh, so the button states are refreshed before returning.
                if (sessions == null || sessions.Count == 0)
                {
                    MessageBox.Show(this,
                        "No saved calibration sessions were found.",
                        "Open Calibration",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    RefreshSessionButtonStates();
                    return;
                }

                var picker = new CalibrationSessionPickerWindow(sessions, false) { Owner = this };
                // Cancelling, closing the picker or having no selected row all end here without
                // loading anything.
                if (picker.ShowDialog() != true || picker.SelectedSession == null)
                {
                    return;
                }

                LoadAndOpenSession(picker.SelectedSession);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Unable to open the calibration:\n\n" + ex.Message,
                    "Open Calibration",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void LoadLastCalibrationButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sessions = AppServices.CalibrationSessionManager.GetSessions();
                if (sessions == null || sessions.Count == 0)
                {
                    MessageBox.Show(this,
                        "No saved calibration sessions were found.",
                        "Load Last Calibration",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    RefreshSessionButtonStates();
                    return;
                }

                // Takes whichever session GetSessions lists first, with no sorting done here.
                var selectedSession = sessions[0];

                // Any failure while loading, including the InvalidOperationException thrown for a
                // session with no draft, is reported by the catch below.
                LoadAndOpenSession(selectedSession);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Unable to load the latest calibration:\n\n" + ex.Message,
                    "Load Last Calibration",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void DeleteCalibrationButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sessions = AppServices.CalibrationSessionManager.GetSessions();
                if (sessions == null || sessions.Count == 0)
                {
                    MessageBox.Show(this,
                        "No saved calibration sessions were found.",
                        "Delete Calibration",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    RefreshSessionButtonStates();
                    return;
                }

                var picker = new CalibrationSessionPickerWindow(sessions, true) { Owner = this };
                if (picker.ShowDialog() != true || picker.SelectedSession == null)
                {
                    return;
                }

                var selectedSession = picker.SelectedSession;
                var confirmation = MessageBox.Show(this,
                    "Delete this calibration session?\n\n" + selectedSession.SessionName + "\n\nThis action cannot be undone.",
                    "Delete Calibration",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (confirmation != MessageBoxResult.Yes)
                {
                    return;
                }

                AppServices.CalibrationSessionManager.Delete(selectedSession.SessionId);

                // Session ids are compared case-insensitively. If the deleted session is the one
                // in memory, it is cleared so the app does not keep pointing at a removed session.
                if (string.Equals(AppServices.CurrentCalibrationSessionId,
                    selectedSession.SessionId,
                    StringComparison.OrdinalIgnoreCase))
                {
                    AppServices.ClearCurrentCalibration();
                }

                RefreshStatus();
                // Set after RefreshStatus because RefreshStatus overwrites StatusText with the
                // connection summary.
                StatusText.Text = "Deleted \"" + selectedSession.SessionName + "\".";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Unable to delete the calibration:\n\n" + ex.Message,
                    "Delete Calibration",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BleOrchestrator_ConnectionStateChanged(object sender, BleConnectionStateEventArgs e)
        {
            // Queued on this window's dispatcher because RefreshStatus writes to UI elements,
            // which must be done on the dispatcher thread.
            Dispatcher.BeginInvoke(new Action(RefreshStatus));
        }

        private void RefreshStatus()
        {
            var connectedCount = AppServices.BleOrchestrator.ConnectedCount;
            ConnectedCountText.Text = connectedCount + " of 4";

            // Keeps the corners of connected cells only, drops Unassigned, and collapses
            // duplicates. The distinct count is then compared with the number of connected cells.
            var corners = AppServices.CornerStore.GetAll()
                .Where(pair => AppServices.BleOrchestrator.IsConnected(pair.Key))
                .Select(pair => pair.Value)
                .Where(corner => corner != Models.Corner.Unassigned)
                .Distinct()
                .ToArray();

            AssignedCornersText.Text = corners.Length == 0
                ? "None"
                : string.Join(", ", corners.OrderBy(corner => corner).Select(corner => corner.ToString()));

            // Ready needs at least one connection and one distinct corner per connected cell. For
            // example, 3 connected cells where two share a corner give 2 distinct corners, so the
            // check fails. A cell left Unassigned also lowers the count.
            var ready = connectedCount > 0 && corners.Length == connectedCount;
            ReadinessText.Text = ready
                ? "AutoCell assignments are ready."
                : "Every connected AutoCell must have a unique corner assignment.";
            ReadinessText.Foreground = ready ? System.Windows.Media.Brushes.DarkGreen : System.Windows.Media.Brushes.DarkRed;
            StatusText.Text = connectedCount == 0
                ? "No AutoCells connected."
                : connectedCount + " AutoCell" + (connectedCount == 1 ? "" : "s") + " connected.";

            RefreshSessionButtonStates();
        }

        /// <summary>
        /// Enables the three session buttons only when at least one saved session exists.
        /// </summary>
        private void RefreshSessionButtonStates()
        {
            try
            {
                var sessions = AppServices.CalibrationSessionManager.GetSessions();
                bool hasSessions = sessions != null && sessions.Count > 0;

                OpenCalibrationButton.IsEnabled = hasSessions;
                LoadLastCalibrationButton.IsEnabled = hasSessions;
                DeleteCalibrationButton.IsEnabled = hasSessions;
            }
            catch
            {
                // If reading sessions throws, all three buttons are disabled instead of letting
                // the error escape from a refresh.
                OpenCalibrationButton.IsEnabled = false;
                LoadLastCalibrationButton.IsEnabled = false;
                DeleteCalibrationButton.IsEnabled = false;
            }
        }

        private void LoadAndOpenSession(Models.CalibrationSessionInfo selectedSession)
        {
            if (selectedSession == null)
            {
                return;
            }

            Models.CalibrationSessionInfo loadedMetadata;
            // Uses the metadata returned by Load, not the picker's entry, for the id and name that
            // become current.
            var loadedDraft = AppServices.CalibrationSessionManager.Load(selectedSession.SessionId, out loadedMetadata);

            if (loadedDraft == null)
            {
                throw new InvalidOperationException("The calibration session did not contain valid data.");
            }

            // Becomes the app-wide current calibration before any window opens, so the opened
            // window works on this draft.
            AppServices.SetCurrentCalibration(
                loadedDraft,
                loadedMetadata.SessionId,
                loadedMetadata.SessionName);

            StatusText.Text = "Loaded \"" + loadedMetadata.SessionName + "\".";

            OpenLoadedCalibration(loadedDraft);
            RefreshStatus();
        }

        private void OpenLoadedCalibration(Models.CalibrationDraft draft)
        {
            // A draft with no hit records, or a null list, is treated as unfinished and reopens
            // the new-calibration flow. Otherwise the completed-results window is shown.
            bool hasHitData = draft.HitRecords != null && draft.HitRecords.Count > 0;

            if (!hasHitData)
            {
                var calibrationWindow = new NewCalibrationWindow { Owner = this };
                calibrationWindow.ShowDialog();
                return;
            }

            // A loaded calibration with hit data opens the Complete Calibration window
            // without starting the real-time compare flow.
            var completeWindow = new CompleteCalibrationWindow
            {
                Owner = this,
                CompareWindowIsOpen = false
            };

            completeWindow.ShowDialog();
        }

        /// <summary>
        /// Releases window event subscriptions.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnClosed(EventArgs e)
        {
            AppServices.BleOrchestrator.ConnectionStateChanged -= BleOrchestrator_ConnectionStateChanged;
            base.OnClosed(e);
        }
    }
}
