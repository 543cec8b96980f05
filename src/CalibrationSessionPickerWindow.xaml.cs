/*
 * A modal dialog that lists saved calibration sessions in a grid and returns the one the user
 * picks. One constructor flag switches the labels between open and delete wording and decides
 * whether a double-click accepts. The caller reads SelectedSession after ShowDialog returns true.
 */
using System.Collections.Generic;
using System.Windows;
using ForceView.Models;

namespace ForceView
{
    /// <summary>
    /// Presents saved calibration sessions for opening or deletion.
    /// </summary>
    public partial class CalibrationSessionPickerWindow : Window
    {
        /// <summary>
        /// In delete mode a double-click does nothing, so a deletion can only be accepted through
        /// the action button.
        /// </summary>
        private readonly bool _deleteMode;

        public CalibrationSessionPickerWindow(IEnumerable<CalibrationSessionInfo> sessions, bool deleteMode)
        {
            InitializeComponent();

            _deleteMode = deleteMode;
            SessionsGrid.ItemsSource = sessions;

            if (_deleteMode)
            {
                Title = "ForceView - Delete Calibration";
                HeadingText.Text = "Delete Calibration";
                InstructionText.Text = "Select the calibration session to delete.";
                ActionButton.Content = "Delete";
            }
            else
            {
                Title = "ForceView - Open Calibration";
                HeadingText.Text = "Open Calibration";
                InstructionText.Text = "Select the calibration session to open.";
                ActionButton.Content = "Open";
            }

            Loaded += CalibrationSessionPickerWindow_Loaded;
        }

        /// <summary>
        /// Gets the selected calibration session.
        /// </summary>
        public CalibrationSessionInfo SelectedSession
        {
            // Returns the grid's current selection, or null when no row is selected or the row is
            // not a CalibrationSessionInfo.
            get { return SessionsGrid.SelectedItem as CalibrationSessionInfo; }
        }

        private void CalibrationSessionPickerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (SessionsGrid.Items.Count > 0)
            {
                // Preselects the first row and focuses the grid, so the action button works at
                // once without a click.
                SessionsGrid.SelectedIndex = 0;
                SessionsGrid.Focus();
            }
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            AcceptSelection();
        }

        private void SessionsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_deleteMode)
            {
                AcceptSelection();
            }
        }

        private void AcceptSelection()
        {
            // With no row selected, the dialog stays open and a hint is shown instead of returning
            // a result.
            if (SelectedSession == null)
            {
                MessageBox.Show(this,
                    "Select a calibration session.",
                    _deleteMode ? "Delete Calibration" : "Open Calibration",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // A true DialogResult is what callers check before reading SelectedSession.
            DialogResult = true;
            Close();
        }
    }
}
