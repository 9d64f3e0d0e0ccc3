using System.Windows.Controls;
using System.Windows.Media;

namespace Pages
{
    /// <summary>
    /// Edit state of a TextBox being typed into: the text it held when editing began, and the background to restore
    /// when it leaves the Edit or Error look (which may be a Dimmed/Warn/Error variable background set by FlexPanel).
    /// </summary>
    public class TextBoxState
    {
        private Brush _normalBackground;
        private bool _changed;

        public string InitialTextboxText { get; }

        public TextBoxState(string initialTextboxText)
        {
            InitialTextboxText = initialTextboxText;
        }

        /// <summary>
        /// Does nothing unless an Edit or Error background was applied since the last restore.
        /// </summary>
        public void SetNormalState(TextBox textBox)
        {
            if (!_changed)
                return;
            textBox.Background = _normalBackground;
            _changed = false;
        }

        public void SetEditState(TextBox textBox) => SetBackground(textBox, "UIControl.Warn.Background");

        public void SetErrorState(TextBox textBox) => SetBackground(textBox, "UIControl.Error.Background");

        /// <summary>
        /// Only the first switch away from normal records the background, so going from Edit to
        /// Error still restores the original brush rather than the Warn one.
        /// </summary>
        private void SetBackground(TextBox textBox, string resourceKey)
        {
            if (!_changed)
            {
                _normalBackground = textBox.Background;
                _changed = true;
            }
            textBox.Background = textBox.TryFindResource(resourceKey) as Brush;
        }
    }
}
