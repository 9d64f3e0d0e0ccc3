using System.ComponentModel;
using System.Windows.Controls;

namespace Pages
{
    /// <summary>
    /// One item of a RadioBox (a ComboBox whose drop-down items are radio buttons, see FlexPanel.xaml): shows the selector
    /// text at <see cref="Index"/>, and <see cref="IsSelected"/> checks its radio button. IsSelected follows the ComboBox
    /// selection only: it changes while <see cref="InProgress"/> is set by the selection handler, and a click on the radio
    /// button itself reaches the ComboBox through FlexPanel.RadioBox_Click instead.
    /// </summary>
    public class RadioButtonDataContext : INotifyPropertyChanged
    {
        private readonly ISelectorData2 _data;
        private bool _isSelected;

        /// <summary>
        /// Static, so one selection handler gates every item at once.
        /// </summary>
        public static bool InProgress { get; set; }

        public int Index { get; }
        public ComboBox ComboBox { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Writes outside InProgress are dropped, so only the ComboBox selection handler
                // can change the check state. Setting the same value raises no event.
                if (!InProgress || _isSelected == value)
                    return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public RadioButtonDataContext(ISelectorData2 data, int index, ComboBox comboBox)
        {
            _data = data;
            Index = index;
            ComboBox = comboBox;
        }

        /// <summary>
        /// The displayed text. Index must be a valid position in _data.Text.
        /// </summary>
        public override string ToString() => _data.Text[Index];
    }
}
