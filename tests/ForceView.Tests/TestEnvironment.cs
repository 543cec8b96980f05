using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The services share one data folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ForceView.Tests
{
    internal static class TestEnvironment
    {
        /// <summary>
        /// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh temporary folder before
        /// any test, so no test reads or writes the real ForceView data.
        /// </summary>
        [ModuleInitializer]
        internal static void UseTemporaryDataFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ForceView.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        }

        public static string DataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ForceView"); }
        }
    }
}
