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

        public void SetCustomLogo(string sourcePath)
        {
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
