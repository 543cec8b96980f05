/*
 * Modal prompt that passes the entered password to AppServices.ServiceAuthorization.TryLogin. It
 * closes with a true dialog result only when the password is accepted.
 */
using ForceView.Services;
using System.Windows;

namespace ForceView
{
    public partial class ServiceLoginWindow : Window
    {
        public ServiceLoginWindow()
        {
            InitializeComponent();
            Loaded += ServiceLoginWindow_Loaded;
        }

        private void ServiceLoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            PasswordEntry.Focus();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            ValidationText.Text = string.Empty;
            bool accepted = AppServices.ServiceAuthorization.TryLogin(PasswordEntry.Password);
            // The password box is cleared whether or not the login succeeded.
            PasswordEntry.Clear();

            if (!accepted)
            {
                ValidationText.Text = "Service authorization was not accepted.";
                PasswordEntry.Focus();
                return;
            }

            // Setting DialogResult on a window shown with ShowDialog also closes it.
            DialogResult = true;
        }
    }
}
