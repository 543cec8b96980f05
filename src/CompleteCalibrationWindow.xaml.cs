/*
 * Drives the final step of the calibration in AppServices.CurrentCalibration. The window acts as a
 * hub that opens each info dialog modally and then calls RefreshCompletionState. That method reads
 * the draft again each time, puts check marks on button captions, turns buttons on or off, and
 * shows the first requirement that is still unmet. Completing marks the draft completed and then
 * saves it through SaveCurrentCalibration, undoing the mark if the save is cancelled or fails.
 * Report generation asks for a PDF path, places an .xlsm file with the same base name beside it,
 * and passes both to ReportExportService.Export.
 */
using System;
using System.Windows;
using System.Windows.Media;
using ForceView.Models;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using ForceView.Services;
using System.Windows.Input;
using System.Windows.Threading;

namespace ForceView
{
    public partial class CompleteCalibrationWindow : Window
    {
        /// <summary>
        /// Set by the caller. When true, the Review Hits button closes this window with
        /// DialogResult false instead of opening another compare window, and its caption reads
        /// "Return to Compare Readings" whatever the hit count is.
        /// </summary>
        public bool CompareWindowIsOpen { get; set; }

        /// <summary>
        /// Reads the shared calibration on every access and keeps no copy, so changes made while a
        /// child dialog or another window was open appear at the next refresh. It may be null, and
        /// every use checks for that first.
        /// </summary>
        private CalibrationDraft Draft => AppServices.CurrentCalibration;

        public CompleteCalibrationWindow()
        {
            InitializeComponent();
            // Loaded checks once that a draft exists. Activated refreshes each time the window
            // regains focus, which covers returning from windows that were not opened through this
            // one's buttons.
            Loaded += CompleteCalibrationWindow_Loaded;
            Activated += CompleteCalibrationWindow_Activated;
        }

        private void CompleteCalibrationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // With no draft there is nothing to show or edit, so the user is warned and the window
            // closes before any control reads the draft.
            if (Draft == null)
            {
                MessageBox.Show(this, "No active calibration session is available.", "Complete Calibration",
                    MessageBoxButton.OK, MessageBoxImage.Warning);

                Close();
                return;
            }

            RefreshCompletionState();
        }

        private void CompleteCalibrationWindow_Activated(object sender, EventArgs e)
        {
            RefreshCompletionState();
        }

        /// <summary>
        /// Recomputes every caption, enabled flag and status message from the current draft, so it
        /// can be called any number of times. It runs on load, on each activation, after each child
        /// dialog closes, and at the start of CompleteButton_Click.
        /// </summary>
        private void RefreshCompletionState()
        {
            var draft = Draft;

            // Without a calibration there is nothing to complete, so the button cannot stay on.
            if (draft == null)
            {
                CompleteButton.IsEnabled = false;
                return;
            }

            // A missing hit list counts as zero hits, so a draft with no records disables the plot
            // and report buttons instead of throwing.
            int hitCount = draft.HitRecords?.Count ?? 0;

            // There are three hit thresholds: one enables the report, two enable plotting and
            // three are required to complete. For example, with two hits the plot and report
            // buttons are on but completion stays blocked. PlotLinearityButton_Click repeats the
            // two-hit check.
            PlotLinearityButton.IsEnabled = hitCount >= 2;

            bool hasEnoughHits = hitCount >= 3;
            bool linearityApproved = draft.LinearityApproved;

            bool customerComplete = IsCustomerPressInfoComplete(draft.CustomerPressInfo);
            bool monitorComplete = IsTonnageMonitorInfoComplete(draft.TonnageMonitorInfo);
            bool loadCellComplete = IsLoadCellInfoComplete(draft.LoadCellInfo);
            bool tonnageSensorsComplete = draft.TonnageSensorsInfo != null &&
                                          draft.TonnageSensorsInfo.Completed;
            bool checklistComplete = draft.CalibrationChecklistInfo != null &&
                                     draft.CalibrationChecklistInfo.Completed;
            // The tonnage signature only affects the Review Signature button. Neither having it
            // nor approving it is part of canComplete.
            bool hasSignature = draft.TonnageSignatureInfo != null &&
                                draft.TonnageSignatureInfo.HasData();
            bool signatureApproved = hasSignature &&
                                     draft.TonnageSignatureInfo.Approved;

            HitCountText.Text = hitCount.ToString();
            MonitorSourceText.Text = GetReadingSourceText(
                draft.TonnageMonitorReadingSource,
                "Connected Monitor");
            LoadCellSourceText.Text = GetReadingSourceText(
                draft.LoadCellReadingSource,
                "Connected AutoCells");

            CustomerPressInfoButton.Content = customerComplete
                ? "Customer / Press Info  ✓"
                : "Customer / Press Info";

            TonnageMonitorInfoButton.Content = monitorComplete
                ? "Tonnage Monitor Info  ✓"
                : "Tonnage Monitor Info";

            LoadCellInfoButton.Content = loadCellComplete
                ? "Load Cell Info  ✓"
                : "Load Cell Info";

            TonnageSensorsButton.Content = tonnageSensorsComplete
                ? "Tonnage Sensors  ✓"
                : "Tonnage Sensors";

            CalibrationChecklistButton.Content = checklistComplete
                ? "Calibration Checklist  ✓"
                : "Calibration Checklist";

            ReviewSignatureButton.IsEnabled = hasSignature;

            ReviewSignatureButton.Content = signatureApproved
                ? "Review Tonnage Signature  ✓"
                : hasSignature
                    ? "Review Tonnage Signature"
                    : "Review Tonnage Signature";

            // Clearing the tooltip when a signature exists removes the explanation left by an
            // earlier refresh.
            ReviewSignatureButton.ToolTip = hasSignature
                ? null
                : "No tonnage signature was captured for this calibration.";

            ReviewHitsButton.Content = CompareWindowIsOpen
                ? "Return to Compare Readings"
                : hasEnoughHits
                    ? "Review / Add Hits  ✓"
                    : "Review / Add Hits";

            PlotLinearityButton.Content = linearityApproved
                ? "Plot Linearity  ✓"
                : "Plot Linearity";

            // A session id is the sign that the draft has been saved before.
            // SaveCurrentCalibration also sets this caption to "Save" directly after a successful
            // save.
            SaveButton.Content = string.IsNullOrWhiteSpace(
                AppServices.CurrentCalibrationSessionId)
                    ? "Save Calibration"
                    : "Save";

            // Every one of these must hold to enable completion. The status checks below test the
            // same conditions in the same order, so the message shown always names the first term
            // that is false.
            bool canComplete = hasEnoughHits &&
                               customerComplete &&
                               monitorComplete &&
                               loadCellComplete &&
                               tonnageSensorsComplete &&
                               checklistComplete &&
                               linearityApproved;

            // Once completed, the button stays off and shows the completed caption even if
            // canComplete is still true, so a calibration cannot be completed twice.
            if (draft.IsCompleted)
            {
                CompleteButton.Content = "Calibration Complete  ✓";
                CompleteButton.IsEnabled = false;
            }
            else
            {
                CompleteButton.Content = "Complete Calibration";
                CompleteButton.IsEnabled = canComplete;
            }

            GenerateReportButton.IsEnabled = hitCount >= 1;

            // Each check sets the message in red and returns, so only the earliest unmet
            // requirement is reported. For example, with five hits and no company entered, the
            // user sees the Customer / Press Info message even if other sections are also
            // incomplete.
            if (!hasEnoughHits)
            {
                CompletionStatusText.Text =
                    "At least three recorded hits are required.";

                CompletionStatusText.Foreground = Brushes.DarkRed;

                StatusText.Text =
                    "Record at least three calibration hits.";

                return;
            }

            if (!customerComplete)
            {
                CompletionStatusText.Text =
                    "Customer / Press Info still needs to be completed.";

                CompletionStatusText.Foreground = Brushes.DarkRed;

                StatusText.Text =
                    "Complete the customer and press information.";

                return;
            }

            if (!monitorComplete)
            {
                CompletionStatusText.Text =
                    "Tonnage Monitor Info still needs to be completed.";

                CompletionStatusText.Foreground = Brushes.DarkRed;

                StatusText.Text =
                    "Complete the tonnage monitor information.";

                return;
            }

            if (!loadCellComplete)
            {
                CompletionStatusText.Text =
                    "Load Cell Info still needs to be completed.";

                CompletionStatusText.Foreground = Brushes.DarkRed;

                StatusText.Text =
                    "Complete the load cell information.";

                return;
            }

            if (!tonnageSensorsComplete)
            {
                CompletionStatusText.Text =
                    "Tonnage Sensors still needs to be completed.";

                CompletionStatusText.Foreground = Brushes.DarkRed;

                StatusText.Text =
                    "Complete the tonnage sensor information.";

                return;
            }

            if (!checklistComplete)
            {
                CompletionStatusText.Text =
                    "Calibration Checklist still needs to be completed.";

                CompletionStatusText.Foreground = Brushes.DarkRed;

                StatusText.Text =
                    "Complete the calibration checklist.";

                return;
            }

            if (!linearityApproved)
            {
                CompletionStatusText.Text =
                    "Linearity still needs to be reviewed and approved.";

                CompletionStatusText.Foreground = Brushes.DarkRed;

                StatusText.Text =
                    "Review and approve the calibration linearity.";

                return;
            }

            // This is reached only when every requirement still holds. A completed draft whose
            // data no longer meets a requirement shows that requirement's red message instead.
            if (draft.IsCompleted)
            {
                CompletionStatusText.Text =
                    "Calibration completed successfully.";

                CompletionStatusText.Foreground = Brushes.DarkGreen;

                StatusText.Text =
                    "The calibration is complete. You may generate the report or return to the calibration home screen.";

                return;
            }

            CompletionStatusText.Text =
                "All required calibration information is complete.";

            CompletionStatusText.Foreground = Brushes.DarkGreen;

            StatusText.Text =
                "The calibration is ready to complete.";
        }

        /// <summary>
        /// Only a non-blank company name is required. Other customer or press fields do not affect
        /// completion.
        /// </summary>
        private static bool IsCustomerPressInfoComplete(CustomerPressInfo info)
        {
            if (info == null)
                return false;

            return !string.IsNullOrWhiteSpace(info.Company);
        }

        /// <summary>
        /// Manufacturer and model must both be non-blank. A blank model alone is enough to block
        /// completion.
        /// </summary>
        private static bool IsTonnageMonitorInfoComplete(
            TonnageMonitorInfo info)
        {
            if (info == null)
                return false;

            return !string.IsNullOrWhiteSpace(info.Manufacturer) &&
                   !string.IsNullOrWhiteSpace(info.Model);
        }

        /// <summary>
        /// Needs both the dialog's Completed flag and exactly four cell entries. For example, three
        /// cells with Completed true still counts as incomplete.
        /// </summary>
        private static bool IsLoadCellInfoComplete(LoadCellInfo info)
        {
            if (info == null)
                return false;

            if (!info.Completed)
                return false;

            return info.Cells != null && info.Cells.Length == 4;
        }

        /// <summary>
        /// Any source other than ManualEntry is shown with the caller's connected label, so new
        /// enum values would also display as connected.
        /// </summary>
        private static string GetReadingSourceText(
            CalibrationReadingSource source,
            string connectedText)
        {
            return source == CalibrationReadingSource.ManualEntry
                ? "Manual Entry"
                : connectedText;
        }

        /// <summary>
        /// The info dialogs are shown modally, and the refresh runs whatever the dialog returned,
        /// so the captions pick up any change made to the shared draft while it was open.
        /// </summary>
        private void CustomerPressInfoButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new CustomerPressInfoWindow
            {
                Owner = this
            };

            window.ShowDialog();

            RefreshCompletionState();
        }

        private void TonnageMonitorInfoButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new TonnageMonitorInfoWindow
            {
                Owner = this
            };

            window.ShowDialog();

            RefreshCompletionState();
        }

        private void LoadCellInfoButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new LoadCellInfoWindow
            {
                Owner = this
            };

            window.ShowDialog();

            RefreshCompletionState();
        }

        private void TonnageSensorsButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new TonnageSensorsWindow
            {
                Owner = this
            };

            window.ShowDialog();

            RefreshCompletionState();
        }

        private void CalibrationChecklistButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new CalibrationChecklistWindow
            {
                Owner = this
            };

            window.ShowDialog();

            RefreshCompletionState();
        }

        /// <summary>
        /// When this window was opened from the compare window, closing it returns to that window
        /// instead of stacking a second compare window on top.
        /// </summary>
        private void ReviewHitsButton_Click(object sender, RoutedEventArgs e)
        {
            if (CompareWindowIsOpen)
            {
                DialogResult = false;
                Close();
                return;
            }

            // ReturnToCompleteOnNext is passed so the compare window opened from here knows it was
            // started from the completion screen.
            var window = new CalibrationCompareWindow
            {
                Owner = this,
                ReturnToCompleteOnNext = true
            };

            window.ShowDialog();

            RefreshCompletionState();
        }

        private void PlotLinearityButton_Click(object sender, RoutedEventArgs e)
        {
            var draft = Draft;

            // Repeats the two-hit rule from RefreshCompletionState in case the draft changed after
            // the last refresh, and shows a message instead of opening the plot window.
            if ((draft?.HitRecords?.Count ?? 0) < 2)
            {
                MessageBox.Show(this,
                    "At least two recorded hits are required to plot linearity.",
                    "Plot Linearity",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var window = new PlotLinearityWindow
            {
                Owner = this
            };

            window.ShowDialog();

            RefreshCompletionState();
        }

        private void ReviewSignatureButton_Click(object sender, RoutedEventArgs e)
        {
            var draft = Draft;

            // Same guard as the button's enabled state, checked again against the current draft
            // before the review window opens.
            if (draft == null ||
                draft.TonnageSignatureInfo == null ||
                !draft.TonnageSignatureInfo.HasData())
            {
                MessageBox.Show(this,
                    "No tonnage signature is available. Record the first calibration hit while connected to the tonnage monitor.",
                    "Review Tonnage Signature",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var window = new ReviewSignatureWindow
            {
                Owner = this
            };

            window.ShowDialog();

            RefreshCompletionState();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // A caller that opened this window with ShowDialog receives false, the same result as
            // the Return to Compare Readings path.
            DialogResult = false;
            Close();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // A manual save always shows the name dialog, pre-filled with the current or suggested
            // name, so the user can rename the session.
            SaveCurrentCalibration(false);
        }

        private void CompleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Refreshing first makes the enabled test below reflect the draft as it is now, not as
            // it was at the last refresh.
            RefreshCompletionState();

            if (!CompleteButton.IsEnabled)
            {
                MessageBox.Show(this,
                    "Complete all required information before finishing the calibration.",
                    "Complete Calibration",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var answer = MessageBox.Show(this,
                "Mark this calibration as complete?",
                "Complete Calibration",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (answer != MessageBoxResult.Yes)
                return;

            // The completion flag and time are set before saving so that the saved session
            // includes them.
            Draft.IsCompleted = true;
            Draft.CompletedAt = DateTime.Now;

            // Passing true skips the name prompt when the session already has a name. A session
            // that has never been named still prompts, and a cancel there returns false. Either
            // way, failure clears the flag and time so the draft is not left completed but
            // unsaved.
            if (!SaveCurrentCalibration(true))
            {
                Draft.IsCompleted = false;
                Draft.CompletedAt = null;
                return;
            }

            // The refresh switches the button to its disabled "Calibration Complete" caption and
            // shows the green completed message.
            RefreshCompletionState();
        }

        /// <summary>
        /// This is an async void event handler. The button is disabled and a wait cursor is forced
        /// while the report is built, then restored in the finally block.
        /// </summary>
        private async void GenerateReportButton_Click(object sender, RoutedEventArgs e)
        {
            if (Draft == null)
                return;

            var defaultFileName = CreateSuggestedReportFileName();

            var saveDialog = new SaveFileDialog
            {
                Title = "Save Calibration Report",
                FileName = defaultFileName + ".pdf",
                DefaultExt = ".pdf",
                Filter = "PDF Report (*.pdf)|*.pdf",
                AddExtension = true,
                OverwritePrompt = true,
                InitialDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "ForceView Reports")
            };

            if (saveDialog.ShowDialog(this) != true)
                return;

            var pdfPath = saveDialog.FileName;
            var directory = Path.GetDirectoryName(pdfPath);
            var baseName = Path.GetFileNameWithoutExtension(pdfPath);
            // The workbook is written beside the chosen PDF with the same base name. For example,
            // choosing Reports\Acme.pdf also produces Reports\Acme.xlsm.
            var xlsmPath = Path.Combine(directory, baseName + ".xlsm");

            GenerateReportButton.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;

            var previousStatus = StatusText.Text;

            try
            {
                StatusText.Text = "Generating calibration report...";
                // Yielding at background priority lets WPF render the progress text before the
                // synchronous Export call occupies the UI thread.
                await Dispatcher.Yield(DispatcherPriority.Background);

                var service = new ReportExportService();
                var result = service.Export(Draft, xlsmPath, pdfPath);

                StatusText.Text = result.UsedFallback
                    ? "Report created using the basic PDF fallback."
                    : "Calibration report created successfully.";

                ShowFinalReportResult(result);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Unable to create the calibration report.";

                // The innermost exception's message is shown because it usually names the actual
                // cause, where the outer one may be a wrapper.
                MessageBox.Show(
                    this,
                    "Unable to create the calibration report:\n\n" +
                    GetInnermostExceptionMessage(ex),
                    "Generate Report",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                GenerateReportButton.IsEnabled = true;

                // Only the in-progress text is replaced by the earlier status. A success or
                // failure message set above stays visible.
                if (StatusText.Text == "Generating calibration report...")
                    StatusText.Text = previousStatus;
            }
        }


        /// <summary>
        /// Returns true only after the session manager has saved. It returns false when there is no
        /// draft, when the name dialog is cancelled, or when Save throws, and the error is shown in
        /// that last case. The name dialog is skipped only when saveWithoutPromptWhenNamed is true
        /// and a session name already exists.
        /// </summary>
        private bool SaveCurrentCalibration(bool saveWithoutPromptWhenNamed)
        {
            if (Draft == null)
                return false;

            string sessionId =
                AppServices.CurrentCalibrationSessionId;

            string sessionName =
                AppServices.CurrentCalibrationSessionName;

            if (!saveWithoutPromptWhenNamed ||
                string.IsNullOrWhiteSpace(sessionName))
            {
                string suggestedName =
                    CreateSuggestedSessionName();

                // The dialog is pre-filled with the existing session name when there is one,
                // otherwise with a name built from the customer data.
                var saveDialog =
                    new SaveCalibrationSessionWindow(
                        string.IsNullOrWhiteSpace(sessionName)
                            ? suggestedName
                            : sessionName)
                    {
                        Owner = this
                    };

                if (saveDialog.ShowDialog() != true)
                    return false;

                sessionName = saveDialog.SessionName;
            }

            try
            {
                // The current session id, possibly blank, goes to the manager with the name. The
                // id and name it returns become the current session identity, so later saves reuse
                // them.
                var saved =
                    AppServices.CalibrationSessionManager.Save(
                        Draft,
                        sessionId,
                        sessionName);

                AppServices.SetCurrentSessionIdentity(
                    saved.SessionId,
                    saved.SessionName);

                StatusText.Text =
                    $"Calibration saved as \"{saved.SessionName}\".";

                SaveButton.Content = "Save";

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Unable to save the calibration:\n\n" + ex.Message,
                    "Save Calibration",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return false;
            }
        }

        /// <summary>
        /// Joins the non-blank values among company, "Press " plus the press number, and today's
        /// date in yyyy-MM-dd form, separated by " - ". For example, company Acme and press 7 give
        /// "Acme - Press 7 - " followed by today's date, and a missing company leaves "Press 7 - "
        /// followed by the date.
        /// </summary>
        private string CreateSuggestedSessionName()
        {
            var draft = Draft;

            if (draft == null)
                return "Calibration " + DateTime.Now.ToString("yyyy-MM-dd");

            string company =
                draft.CustomerPressInfo == null
                    ? string.Empty
                    : draft.CustomerPressInfo.Company;

            string pressNumber =
                draft.CustomerPressInfo == null
                    ? string.Empty
                    : draft.CustomerPressInfo.PressNumber;

            string[] parts =
            {
                company,
                string.IsNullOrWhiteSpace(pressNumber)
                    ? string.Empty
                    : "Press " + pressNumber,
                DateTime.Now.ToString("yyyy-MM-dd")
            };

            var joined = string.Join(" - ",
                Array.FindAll(parts,
                    value => !string.IsNullOrWhiteSpace(value)));

            return string.IsNullOrWhiteSpace(joined)
                ? "Calibration " + DateTime.Now.ToString("yyyy-MM-dd")
                : joined;
        }

        /// <summary>
        /// Built like the session name, except the date comes from the customer info's
        /// CalibrationDate when that info exists. Today's date is used only when the draft or the
        /// info is missing.
        /// </summary>
        private string CreateSuggestedReportFileName()
        {
            var draft = Draft;

            string company =
                draft == null ||
                draft.CustomerPressInfo == null
                    ? string.Empty
                    : draft.CustomerPressInfo.Company;

            string pressNumber =
                draft == null ||
                draft.CustomerPressInfo == null
                    ? string.Empty
                    : draft.CustomerPressInfo.PressNumber;

            string date =
                draft != null &&
                draft.CustomerPressInfo != null
                    ? draft.CustomerPressInfo.CalibrationDate
                        .ToString("yyyy-MM-dd")
                    : DateTime.Today.ToString("yyyy-MM-dd");

            string[] parts =
            {
                company,
                string.IsNullOrWhiteSpace(pressNumber)
                    ? string.Empty
                    : "Press " + pressNumber,
                date
            };

            var fileName =
                string.Join(" - ", Array.FindAll(
                    parts,
                    value => !string.IsNullOrWhiteSpace(value)));

            fileName = string.IsNullOrWhiteSpace(fileName)
                ? "Calibration Report " + date
                : fileName;

            // Each character Windows forbids in a file name becomes an underscore. For example,
            // company "A/B" yields a name starting "A_B", which the save dialog then accepts as a
            // single file name.
            foreach (var invalid in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(invalid, '_');

            return fileName;
        }

        private void ShowFinalReportResult(ReportExportResult result)
        {
            if (result == null)
                return;

            string renderMessage;

            // The Excel case means Excel produced the PDF. For the basic fallback, a null
            // ExcelExportException means Excel was unavailable, while a recorded exception means
            // the Excel export was tried and failed. Any other method reports that no PDF was
            // created.
            switch (result.PdfMethod)
            {
                case PdfExportMethod.Excel:
                    renderMessage = "The PDF was rendered by Microsoft Excel.";
                    break;

                case PdfExportMethod.BasicFallback:
                    renderMessage = result.ExcelExportException == null
                        ? "Microsoft Excel was not available, so ForceView created the basic PDF report."
                        : "Excel PDF export failed, so ForceView created the basic PDF report instead.";
                    break;

                default:
                    renderMessage = "No PDF was created.";
                    break;
            }

            var answer = MessageBox.Show(
                this,
                renderMessage +
                "\n\nThe report files were created:\n\n" +
                result.PdfFilePath + "\n\n" +
                result.XlsmFilePath + "\n\n" +
                "Open the PDF now?",
                "Generate Report",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (answer != MessageBoxResult.Yes)
                return;

            try
            {
                // UseShellExecute makes the operating system open the PDF with its associated
                // viewer. Without it, the PDF path would be treated as a program to run.
                Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = result.PdfFilePath,
                        UseShellExecute = true
                    });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "The report was created, but the PDF could not be opened:\n\n" +
                    ex.Message,
                    "Open Report",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Follows the InnerException chain to the deepest exception and returns its message. A
        /// null argument gives an empty string.
        /// </summary>
        private static string GetInnermostExceptionMessage(Exception exception)
        {
            if (exception == null)
                return string.Empty;

            var current = exception;

            while (current.InnerException != null)
                current = current.InnerException;

            return current.Message;
        }
    }
}
