/*
 * Lets the user choose a custom report logo or restore the default, and previews whichever is
 * active. The branding state lives in AppServices.ReportBranding. Each action changes it and then
 * calls RefreshPreview, which reads HasCustomLogo to decide between loading the custom file and
 * the packaged default image resource.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ForceView.Services;
using Microsoft.Win32;
using System.Windows.Media.Imaging;

namespace ForceView
{
    public partial class ReportBrandingWindow : Window
    {
        public ReportBrandingWindow()
        {
            InitializeComponent();
            Loaded += ReportBrandingWindow_Loaded;
        }

        private void ReportBrandingWindow_Loaded(
            object sender,
            RoutedEventArgs e)
        {
            this.RefreshPreview();
        }

        private void RefreshPreview()
        {
            if (AppServices.ReportBranding.HasCustomLogo)
            {
                this.LogoPreview.Source = LoadImage(
                    AppServices.ReportBranding.CustomLogoPath);

                this.StatusText.Text =
                    "Using custom report branding.";
            }
            else
            {
                this.LogoPreview.Source =
                    new BitmapImage(
                        new Uri(
                            "pack://application:,,,/ForceView;component/Resources/AlnolorLogo.png",
                            UriKind.Absolute));

                this.StatusText.Text =
                    "Using the default ForceView report logo.";
            }
        }

        private void ChooseLogoButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();

            dialog.Title = "Select Report Logo";
            // Each filter entry is a "label|patterns" pair; the first pair lists all four image
            // extensions together.
            dialog.Filter =
                "Image Files (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|" +
                "PNG Files (*.png)|*.png|" +
                "JPEG Files (*.jpg;*.jpeg)|*.jpg;*.jpeg|" +
                "All Files (*.*)|*.*";

            dialog.CheckFileExists = true;

            // Passing this window makes the file dialog modal to it. Any result other than true
            // means nothing was chosen.
            bool? result = dialog.ShowDialog(this);

            if (result != true)
            {
                return;
            }

            // SetCustomLogo and the preview reload share one try, so a failure in either is
            // reported in the same error message.
            try
            {
                AppServices.ReportBranding.SetCustomLogo(dialog.FileName);
                this.RefreshPreview();
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    this,
                    "Unable to use the selected logo:\n\n" +
                    exception.Message,
                    "Report Branding",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void RestoreDefaultButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            AppServices.ReportBranding.RestoreDefault();
            this.RefreshPreview();
        }

        private void CloseButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The whole file is read into memory and decoded with OnLoad before the stream is
        /// disposed. The finished image therefore needs neither the stream nor the file. Freezing
        /// makes it immutable and usable from any thread.
        /// </summary>
        private static BitmapImage LoadImage(string filePath)
        {
            byte[] fileBytes = File.ReadAllBytes(filePath);

            var image = new BitmapImage();

            using (var
                   stream = new MemoryStream(fileBytes))
            {
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }

            image.Freeze();
            return image;
        }
    }
}
