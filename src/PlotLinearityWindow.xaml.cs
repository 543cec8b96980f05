/*
 * Shows the current draft's recorded hits in a grid and a plot with a one-line summary, and lets
 * the user approve linearity. On load it closes with a warning if there is no draft; otherwise it
 * sorts the non-null hits by HitNumber and gives the same list to the grid and the plot. Approval
 * needs at least two non-null hits. It then sets LinearityApproved on the draft and closes with
 * DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ForceView.Models;
using ForceView.Services;

namespace ForceView
{
    public partial class PlotLinearityWindow : Window
    {
        public PlotLinearityWindow()
        {
            InitializeComponent();
            Loaded += PlotLinearityWindow_Loaded;
        }

        /// <summary>
        /// Read through on every access, so it always reflects the draft AppServices holds at that
        /// moment.
        /// </summary>
        private CalibrationDraft Draft
        {
            get
            {
                return AppServices.CurrentCalibration;
            }
        }

        private void PlotLinearityWindow_Loaded(
            object sender,
            RoutedEventArgs e)
        {
            if (this.Draft == null)
            {
                MessageBox.Show(
                    this,
                    "No active calibration session is available.",
                    "Plot Linearity",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // Returns right after closing so nothing below runs against a null draft.
                this.Close();
                return;
            }

            // A null hit list becomes an empty list, which the summary reports as "No recorded
            // hits."
            List<CalibrationHitRecord> hits =
                this.Draft.HitRecords == null
                    ? new List<CalibrationHitRecord>()
                    : this.Draft.HitRecords
                        .Where(hit => hit != null)
                        .OrderBy(hit => hit.HitNumber)
                        .ToList();

            this.HitsGrid.ItemsSource = hits;
            this.LinearityPlot.Hits = hits;

            this.SubtitleText.Text = this.CreateSubtitle();
            this.SummaryText.Text = CreateSummary(hits);

            this.UpdateApprovalState();
        }

        /// <summary>
        /// Once the draft is approved the button is disabled; nothing in this window clears the
        /// approval.
        /// </summary>
        private void UpdateApprovalState()
        {
            bool approved =
                this.Draft != null &&
                this.Draft.LinearityApproved;

            this.ApproveLinearityButton.Content =
                approved
                    ? "Linearity Approved ✓"
                    : "Approve Linearity";

            this.ApproveLinearityButton.IsEnabled =
                !approved;
        }

        /// <summary>
        /// Falls back from the session name, to the customer company, to a fixed label. It is
        /// called only after the null-draft check.
        /// </summary>
        private string CreateSubtitle()
        {
            string sessionName =
                AppServices.CurrentCalibrationSessionName;

            if (!string.IsNullOrWhiteSpace(sessionName))
            {
                return sessionName;
            }

            CustomerPressInfo customerInfo =
                this.Draft.CustomerPressInfo;

            if (customerInfo != null &&
                !string.IsNullOrWhiteSpace(customerInfo.Company))
            {
                return customerInfo.Company;
            }

            return "Current calibration session";
        }

        /// <summary>
        /// Reports the count and the largest absolute DifferencePercent. For example, hits of
        /// -3.456 and 2.1 give "2 recorded hits  |  Largest absolute difference: 3.46%", because
        /// "0.##" rounds to at most two decimals.
        /// </summary>
        private static string CreateSummary(
            IList<CalibrationHitRecord> hits)
        {
            if (hits == null || hits.Count == 0)
            {
                return "No recorded hits.";
            }

            double largestDifference =
                hits.Max(hit =>
                    Math.Abs(hit.DifferencePercent));

            return hits.Count +
                   " recorded hit" +
                   (hits.Count == 1 ? String.Empty : "s") +
                   "  |  Largest absolute difference: " +
                   largestDifference.ToString("0.##") +
                   "%";
        }

        private void ApproveLinearityButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (this.Draft == null)
            {
                return;
            }

            // Null entries are not counted, matching the filtered list shown in the grid.
            if (this.Draft.HitRecords == null ||
                this.Draft.HitRecords.Count(hit => hit != null) < 2)
            {
                MessageBox.Show(
                    this,
                    "At least two recorded hits are required before linearity can be approved.",
                    "Approve Linearity",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            this.Draft.LinearityApproved = true;
            this.UpdateApprovalState();

            // Setting DialogResult only works when the window was opened with ShowDialog. The
            // caller receives true only on this approval path.
            this.DialogResult = true;
            this.Close();
        }
    }
}
