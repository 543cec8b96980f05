/*
 * Modal prompt for a calibration session name. It is prefilled with the caller's suggestion, and
 * closes with a true dialog result only when the trimmed name is not blank. Callers read
 * SessionName afterwards.
 */
using System;
using System.Windows;

namespace ForceView
{
    public partial class SaveCalibrationSessionWindow : Window
    {
        public string SessionName
        {
            // Trimmed, so a name of only spaces reads as empty.
            get { return SessionNameTextBox.Text == null ? string.Empty : SessionNameTextBox.Text.Trim(); }
        }

        public SaveCalibrationSessionWindow(string initialName)
        {
            InitializeComponent();
            SessionNameTextBox.Text = initialName ?? string.Empty;
            Loaded += SaveCalibrationSessionWindow_Loaded;
        }

        private void SaveCalibrationSessionWindow_Loaded(object sender, RoutedEventArgs e)
        {
            SessionNameTextBox.Focus();
            // Selecting all lets the user replace the suggested name just by typing.
            SessionNameTextBox.SelectAll();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // This returns without setting DialogResult, so the dialog stays open.
            if (string.IsNullOrWhiteSpace(SessionName))
            {
                MessageBox.Show(this,
                    "Enter a session name.",
                    "Save Calibration",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                SessionNameTextBox.Focus();
                return;
            }

            DialogResult = true;
            Close();
        }
    }
}
