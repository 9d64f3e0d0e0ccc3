/*
 * Shows the API server's address and port, lets the user start or stop the server, and pushes port
 * changes to it. The constructor copies the server's current address, port and enabled state into
 * the controls and publishes the window through the static Instance, which the closing handler
 * clears again. The toggle button awaits a start or stop call and then relabels itself from the
 * server's resulting state. Port edits are checked when the box loses focus or Return is pressed;
 * valid ports are sent to the server with its current enabled flag and address.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using USBIO;
using static Pages.FilePaths;
using static Pages.IOController;
using System.Windows.Interop;
using System.Runtime.CompilerServices;
using System.Net;
using System.Collections.Concurrent;
using System.Reflection.Metadata.Ecma335;

namespace Pages
{
    /// <summary>
    /// Interaction logic for APIServerDialog.xaml
    /// </summary>
    public partial class APIServerDialog : Window
    {
        /// <summary>
        /// Shared by every dialog instance; the static constructor freezes both brushes, which
        /// makes them read-only and usable from any thread.
        /// </summary>
        private static readonly System.Windows.Media.SolidColorBrush bgViolation = new(System.Windows.Media.Color.FromArgb(0xFF, 0xCC, 0, 0));
        private static readonly System.Windows.Media.SolidColorBrush bgFine = new(System.Windows.Media.Colors.White);

        /// <summary>
        /// Holds the open dialog, or null once it has started closing.
        /// </summary>
        public static APIServerDialog? Instance = null;

        /// <summary>
        /// Set only while a start or stop call is being awaited.
        /// </summary>
        private bool serverStateChangeInProgress = false;

        static APIServerDialog()
        {
            bgFine.Freeze();
            bgViolation.Freeze();
        }

        public APIServerDialog()
        {
            InitializeComponent();
            tbAddress.Text = APIServer.IPAddress.ToString();
            tbPort.Text = APIServer.Port.ToString();

            btnEnableServer.IsChecked = APIServer.IsEnabled;
            btnEnableServer.Content = (APIServer.IsEnabled ? "Disable API Server" : "Enable API Server");

            Instance = this;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Instance = null;
        }

        private async void btnEnableServer_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks that arrive while an earlier start or stop is still awaited, so two
            // calls never overlap.
            if (serverStateChangeInProgress)
                return;

            if (APIServer.IsEnabled)
            {
                btnEnableServer.Content = "Stopping API Server...";
                // The button stays disabled until the await finishes and is turned back on
                // afterwards.
                btnEnableServer.IsEnabled = false;
                serverStateChangeInProgress = true;
                await APIServer.StopServer();
                serverStateChangeInProgress = false;
                btnEnableServer.IsEnabled = true;
            }
            else
            {
                btnEnableServer.Content = "Starting API Server...";
                btnEnableServer.IsEnabled = false;
                serverStateChangeInProgress = true;
                await APIServer.StartServer();
                serverStateChangeInProgress = false;
                btnEnableServer.IsEnabled = true;
            }

            // Label and check state come from APIServer.IsEnabled after the await, not from the
            // branch that ran, so a start that leaves the server disabled shows the button
            // unchecked again.
            if (APIServer.IsEnabled)
            {
                btnEnableServer.Content = "Disable API Server";
                btnEnableServer.IsChecked = true;
            }
            else
            {
                btnEnableServer.Content = "Enable API Server";
                btnEnableServer.IsChecked = false;
            }
        }

        private async void tbPort_LostFocus(object sender, RoutedEventArgs e)
        {
            // TryParse into ushort rejects text, negative numbers and anything above 65535, and
            // the second test rejects ports below 1024: "80" is marked red, "70000" fails to
            // parse, "8080" is accepted.
            if (!ushort.TryParse(tbPort.Text, out var newPort) || (newPort < 1024))
            {
                tbPort.Background = bgViolation;
                tbPort.ToolTip = "Not a valid port - must be a number between 1024 and 65535.";
            }
            else
            {
                tbPort.Background = bgFine;
                tbPort.ToolTip = null;
                // Only the port changes; the enabled flag and address are passed through from the
                // server's current values.
                await APIServer.UpdateServerSettings(new APIOptionsRecord(APIServer.IsEnabled, APIServer.IPAddress, newPort));
            }
        }

        private async void tbPort_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Other keys do nothing; Return runs the same check as losing focus.
            if (e.Key == System.Windows.Input.Key.Return)
            {
                if (!ushort.TryParse(tbPort.Text, out var newPort) || (newPort < 1024))
                {
                    tbPort.Background = bgViolation;
                    tbPort.ToolTip = "Not a valid port - must be a number between 1024 and 65535.";
                }
                else
                {
                    tbPort.Background = bgFine;
                    tbPort.ToolTip = null;
                    await APIServer.UpdateServerSettings(new APIOptionsRecord(APIServer.IsEnabled, APIServer.IPAddress, newPort));
                }
            }
        }
    }
}
