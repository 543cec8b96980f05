using System;
using System.Reflection;
using System.Windows;

namespace ForceView
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            LoadApplicationInfo();
        }

        private void LoadApplicationInfo()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            AssemblyInformationalVersionAttribute informationalVersion =
                assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();

            // Prefers the informational version string and falls back to the numeric assembly
            // version when that attribute is absent.
            VersionText.Text = informationalVersion != null
                ? informationalVersion.InformationalVersion
                : assembly.GetName().Version.ToString();

            CopyrightText.Text = $"© {DateTime.Now.Year} Contoso Machine Controls";
        }
    }
}
