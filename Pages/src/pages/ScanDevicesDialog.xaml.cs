/*
 * Lets the user pick one device address from a list shown as hex strings, which are mapped back to
 * numbers through choicesDict. Select stores the number in Choice and sets DialogResult to true;
 * Cancel clears Choice and sets it to false. Both buttons then hide the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace Pages
{
	public partial class ScanDevicesDialog : Window {
		public uint? Choice = null;

		/// <summary>
		/// Keyed by display string; ToDictionary throws on duplicate keys, so duplicate addresses
		/// make SetChoices fail.
		/// </summary>
		private Dictionary<string, uint> choicesDict;

		public ScanDevicesDialog(ICollection<uint> choices) {
			InitializeComponent();
			SetChoices(choices);
		}

		public ScanDevicesDialog(ICollection<ushort> choices) {
			InitializeComponent();
			SetChoices(choices);
		}

		[System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(choicesDict))]
		public void SetChoices(ICollection<uint> choices) {
			choicesDict = choices.ToDictionary(
				k => $"0x{k:X2}",
				v => v
			);
			foundAddresses.ItemsSource = choicesDict.Keys;
			// Preselects the first entry so Select has an item to look up; with empty choices
			// nothing is selected.
			foundAddresses.SelectedIndex = 0;
		}

		[System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(choicesDict))]
		public void SetChoices(ICollection<ushort> choices) {
			choicesDict = choices.ToDictionary(
				k => $"0x{k:X2}",
				v => (uint) v
			);
			foundAddresses.ItemsSource = choicesDict.Keys;
			foundAddresses.SelectedIndex = 0;
		}

		private void Select_Click(object sender, EventArgs e) {
			// Maps the selected display string back to its numeric address.
			Choice = choicesDict[(string) foundAddresses.SelectedItem];
			DialogResult = true;
			Hide();
		}

		private void Cancel_Click(object sender, EventArgs e) {
			Choice = null;
			DialogResult = false;
			Hide();
		}
	}
}
