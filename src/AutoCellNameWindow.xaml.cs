/*
 * Asks for an AutoCell name and exposes it as the trimmed DeviceName. Save accepts the name only
 * if it is non-empty, ASCII-only and at most 20 characters. Each failure shows a message box and
 * refocuses the text box, while success sets DialogResult true and closes the dialog.
 */
using System;
using System.Text;
using System.Windows;

namespace ForceView
{
    public partial class AutoCellNameWindow : Window
    {
        public AutoCellNameWindow(string currentName)
        {
            InitializeComponent();
            NameTextBox.Text = currentName ?? string.Empty;
            NameTextBox.SelectAll();
            NameTextBox.Focus();
        }

        /// <summary>
        /// Recomputed from the text box on every read rather than stored.
        /// </summary>
        public string DeviceName { get { return NameTextBox.Text.Trim(); } }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            string name = DeviceName;
            if (name.Length == 0)
            {
                MessageBox.Show(this, "Enter a name for the AutoCell.", "ForceView",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                NameTextBox.Focus();
                return;
            }
            foreach (char c in name)
            {
                if (c > 127)
                {
                    MessageBox.Show(this, "The AutoCell name may contain only standard ASCII characters.",
                        "ForceView", MessageBoxButton.OK, MessageBoxImage.Warning);
                    NameTextBox.Focus();
                    return;
                }
            }
            // Runs after the ASCII loop, so a long non-ASCII name gets the ASCII message.
            if (Encoding.ASCII.GetByteCount(name) > 20)
            {
                MessageBox.Show(this, "The AutoCell name cannot exceed 20 characters.", "ForceView",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                NameTextBox.Focus();
                return;
            }
            DialogResult = true;
        }
    }
}
