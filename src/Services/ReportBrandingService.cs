using System;
using System.IO;

namespace ForceView.Services
{
    /// <summary>
    /// Keeps the custom report logo as a copy in the ForceView data folder, so it survives restarts
    /// and the chosen source file may move. Without that copy the default logo is used.
    /// </summary>
    public sealed class ReportBrandingService
    {
        private readonly string _logoPath;

        public ReportBrandingService()
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ForceView");
            _logoPath = Path.Combine(directory, "report_logo.png");
        }

        public bool HasCustomLogo
        {
            get { return File.Exists(_logoPath); }
        }

        public string CustomLogoPath
        {
            get { return _logoPath; }
        }

        /// <summary>
        /// Refuses, keeping the logo in use, a file that does not start as a PNG, JPEG or BMP does.
        /// </summary>
        public void SetCustomLogo(string sourcePath)
        {
            byte[] header = new byte[8];
            int length;
            using (FileStream stream = File.OpenRead(sourcePath))
            {
                length = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
            }

            ReadOnlySpan<byte> start = header.AsSpan(0, length);
            if (!start.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })
                && !start.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })
                && !start.StartsWith(new byte[] { 0x42, 0x4D }))
            {
                throw new InvalidDataException("The selected file is not a PNG, JPEG or BMP image.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_logoPath));
            File.Copy(sourcePath, _logoPath, overwrite: true);
        }

        public void RestoreDefault()
        {
            File.Delete(_logoPath);
        }

        /// <summary>
        /// Returns null when no custom logo is set.
        /// </summary>
        public byte[] GetCustomLogoBytes()
        {
            return HasCustomLogo ? File.ReadAllBytes(_logoPath) : null;
        }
    }
}
