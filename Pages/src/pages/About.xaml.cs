/*
 * Shows an About dialog with the assembly version, build date and active profile version. The
 * static constructor reads the version and an embedded build-date text resource once per process,
 * and each instance copies them into labels. If the resource is absent, the static constructor
 * throws, so every use of this class fails with a TypeInitializationException.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace Pages
{
    public partial class About : Window
    {
        private static readonly Version _assemblyVersion;
        private static readonly string _assemblyBuildDate;

        static About()
        {
            var asm = Assembly.GetExecutingAssembly();
            _assemblyVersion = asm.GetName().Version ?? new Version("0.0.0.0");

            // Read the generated manifest resource
            using var sr = new StreamReader(asm.GetManifestResourceStream("Pages.Resources.build_date.txt")
                                      ?? throw new InvalidOperationException("build_date.txt not found"));
            // Trim removes the trailing newline the text resource may carry.
            _assemblyBuildDate = sr.ReadToEnd().Trim();
        }

        public About()
        {
            InitializeComponent();
            lblPartVersion.Content = "Part Version: " + ProfileVersion;
            lblVersion.Content = $"Version: {AssemblyVersion}";
            lblbuildDate.Content = "Build Date: " + AssemblyBuildDate;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        public static Version AssemblyVersion => _assemblyVersion;
        public static string AssemblyBuildDate => _assemblyBuildDate;

        /// <summary>
        /// Shows "&lt;unknown&gt;" when no profile is active.
        /// </summary>
        public static string ProfileVersion => StateMachine.ActiveProfile?.Version.ToString() ?? "<unknown>";

        // Called when OK is pressed
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
