/*
 * Dialog that explains, for a given UprevisionReason, why a configuration file is out of date, and
 * records which button closed it in Result: Yes for Uprevision, No for TryLoad, Cancel for Cancel.
 * The caller reads Result after the window closes.
 */
using System;
using System.Windows;

namespace Pages
{
    /// <summary>
    /// Interaction logic for UprevisionDialog.xaml
    /// </summary>
    public partial class UprevisionDialog : Window
    {
        /// <summary>
        /// Stays at the default None when the window is closed without one of the buttons, such as
        /// from the title bar.
        /// </summary>
        public MessageBoxResult Result { get; private set; }
        public bool SaveCopyRequested { get; set; }

        public UprevisionDialog(UprevisionReason reason)
        {
            InitializeComponent();

            // The try-load button, and so a Result of No, is offered only in engineering mode.
            ButtonTryLoad.Visibility = StateMachine.EngineeringMode ? Visibility.Visible : Visibility.Collapsed;

            // Falls back to a placeholder when no profile is active or its name is null.
            string activeProfileName = StateMachine.ActiveProfile?.Name ?? "<unknown>";
            // The verbatim strings keep their blank lines as paragraph breaks; any reason not
            // listed throws from the constructor, before the window can be shown.
            Message.Text = reason switch
            {
                UprevisionReason.FromTP1 =>
                    $@"The configuration file to be loaded is from an older version of TICS Pro (v1.x). Older configuration files do not identify their corresponding profile. TICS Pro can attempt to up-revision this file to the latest profile version during load, but if this configuration is not from {activeProfileName}, loading may result in an error.

The up-revisioning process reads the file from disk into memory, modifies the data in memory, and does not modify the file on disk (unless the file on disk is selected as the destination for an up-revisioned copy).

Attempt to uprevision the configuration file to the latest profile version?",

                UprevisionReason.FromTP2Unversioned =>
                    $@"The configuration file to be loaded is from a prerelease version of the active profile ({activeProfileName}) that predates file versioning. TICS Pro can attempt to up-revision this file to the latest profile version during load, but since there may have been several unversioned prereleases of this profile before a versioned profile was created, some automatic uprevision steps may be missing.

The up-revisioning process reads the file from disk into memory, modifies the data in memory, and does not modify the file on disk (unless the file on disk is selected as the destination for an up-revisioned copy).

Attempt to uprevision the configuration file to the latest profile version?",

                UprevisionReason.FromTP2Outdated =>
                    $@"The configuration file to be loaded is from a previous version of the active profile ({activeProfileName}) and the file should be up-revisioned before loading. TICS Pro can attempt to up-revision  this file to the latest profile version during load.

The up-revisioning process reads the file from disk into memory, modifies the data in memory, and does not modify the file on disk (unless the file on disk is selected as the destination for an up-revisioned copy).

Attempt to uprevision the configuration file to the latest profile version?",

                _ => throw new InvalidOperationException(),
            };
        }

        /// <summary>
        /// Each handler sets Result before Close, so the value is in place when the caller resumes.
        /// </summary>
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            Close();
        }

        private void ButtonTryLoad_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;
            Close();
        }

        private void ButtonUprevision_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Yes;
            Close();
        }
    }
}
