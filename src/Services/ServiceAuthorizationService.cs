using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ForceView.Services
{
    /// <summary>
    /// Service mode is a password gate. The password itself never ships: whoever deploys
    /// ForceView writes its SHA-256 hex hash to service_password.sha256 in the ForceView data
    /// folder. Without that file no password is accepted.
    /// </summary>
    public sealed class ServiceAuthorizationService
    {
        private readonly string _hashFilePath;

        public ServiceAuthorizationService()
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ForceView");
            _hashFilePath = Path.Combine(directory, "service_password.sha256");
        }

        public event EventHandler AuthorizationChanged;

        public bool IsAuthorized { get; private set; }

        /// <summary>
        /// The hash file is read on every attempt, so a changed password applies without a restart.
        /// Only the first word of the file counts, so sha256sum output can be saved as it is.
        /// </summary>
        public bool TryLogin(string password)
        {
            if (string.IsNullOrEmpty(password) || !File.Exists(_hashFilePath))
            {
                return false;
            }

            string[] words = File.ReadAllText(_hashFilePath).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return false;
            }

            string enteredHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
            if (!string.Equals(enteredHash, words[0], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            IsAuthorized = true;
            AuthorizationChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void Logout()
        {
            if (!IsAuthorized)
            {
                return;
            }

            IsAuthorized = false;
            AuthorizationChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
