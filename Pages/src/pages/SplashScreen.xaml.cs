/*
 * Startup window whose two string properties copy each new value straight into a text block, so
 * setting them updates the display at once.
 */
using System.Windows;

namespace Pages {
	/// <summary>
	/// Interaction logic for SplashScreen.xaml
	/// </summary>
	public partial class SplashScreen : Window {
		private string _statusMsg = "";
		private string _versionInfo = "";

		public SplashScreen() {
			InitializeComponent();
		}

		public string StatusMessage {
			get => _statusMsg;
			set {
				_statusMsg = value;
				// Writes to a WPF control, so it must be set on the window's own thread.
				txtStatus.Text = _statusMsg;
			}
		}

		public string VersionInfo {
			get => _versionInfo;
			set {
				_versionInfo = value;
				versionInfo.Text = _versionInfo;
			}
		}
	}
}
