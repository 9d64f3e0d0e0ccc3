using System.Windows;

namespace Pages
{
    /// <summary>
    /// The Tag of a selector's radio button: the control hosting the button group,
    /// the selector representation key and the item index that the button stands for.
    /// </summary>
    internal record RadioButtonLookup(FrameworkElement Host, string Key, int Index);
}
