/*
 * Tests of service login and of report logo branding, both backed by files on disk.
 * ServiceAuthorizationService accepts a password only when its SHA-256 hash matches the hash file
 * in the test data folder, and it raises AuthorizationChanged only on real state changes.
 * ReportBrandingService copies a chosen logo into its own storage, where new instances find it
 * until RestoreDefault removes it. Each test creates its files and deletes them at the end.
 */
using System;
using System.IO;
using ForceView.Services;
using Xunit;

namespace ForceView.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// The hash file the service reads on each login attempt; this test creates, rewrites and
        /// deletes it.
        /// </summary>
        private static string HashFilePath
        {
            get { return Path.Combine(TestEnvironment.DataFolder, "service_password.sha256"); }
        }

        [Fact]
        public void ServiceLoginNeedsTheConfiguredPassword()
        {
            var service = new ServiceAuthorizationService();
            int changes = 0;
            service.AuthorizationChanged += (sender, e) => changes++;
            // With no hash file, every login is refused.
            File.Delete(HashFilePath);

            Assert.False(service.TryLogin("press-tech"));

            // An empty hash file refuses logins too.
            File.WriteAllText(HashFilePath, "");
            Assert.False(service.TryLogin("press-tech"));

            // As sha256sum prints it: the hash of "press-tech", two spaces and "-".
            File.WriteAllText(HashFilePath, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes("press-tech"))).ToLowerInvariant() + "  -\n");
            // The comparison is case-sensitive, and a failed login neither authorizes nor raises
            // the event.
            Assert.False(service.TryLogin("Press-tech"));
            Assert.False(service.TryLogin(""));
            Assert.False(service.IsAuthorized);
            Assert.Equal(0, changes);

            // The matching password authorizes and raises the event exactly once.
            Assert.True(service.TryLogin("press-tech"));
            Assert.True(service.IsAuthorized);
            Assert.Equal(1, changes);

            // The second Logout changes nothing, so it adds no event and the count stays 2.
            service.Logout();
            service.Logout();
            Assert.False(service.IsAuthorized);
            Assert.Equal(2, changes);
            File.Delete(HashFilePath);
        }

        [Fact]
        public void CustomLogoSurvivesARestartUntilTheDefaultIsRestored()
        {
            string source = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            // The bytes start with "BM", the bitmap signature, which is enough to pass the image
            // check at only four bytes long.
            byte[] bitmap = { 0x42, 0x4D, 1, 2 };
            File.WriteAllBytes(source, bitmap);

            new ReportBrandingService().SetCustomLogo(source);
            // Deleting the source right after proves the service kept its own copy.
            File.Delete(source);

            // A new instance stands for an application restart that reads the stored logo.
            var restarted = new ReportBrandingService();
            Assert.True(restarted.HasCustomLogo);
            Assert.Equal(bitmap, restarted.GetCustomLogoBytes());
            Assert.Equal(bitmap, File.ReadAllBytes(restarted.CustomLogoPath));

            // A file that is not a PNG, JPEG or BMP image is refused and the logo in use stays.
            File.WriteAllText(source, "not an image");
            var refused = Assert.Throws<InvalidDataException>(() => restarted.SetCustomLogo(source));
            Assert.Equal("The selected file is not a PNG, JPEG or BMP image.", refused.Message);
            Assert.Equal(bitmap, restarted.GetCustomLogoBytes());
            File.Delete(source);

            // Restoring the default removes the stored logo for later instances as well.
            restarted.RestoreDefault();

            Assert.False(new ReportBrandingService().HasCustomLogo);
            Assert.Null(restarted.GetCustomLogoBytes());
        }
    }
}
