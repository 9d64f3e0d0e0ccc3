using System.Windows;

namespace Pages
{
    /// <summary>
    /// Tag of a radio button on a FlexPanel: the GroupBox or StackPanel hosting its group, the selector key and the item index it selects.
    /// </summary>
    public sealed record RadioButtonLookup(FrameworkElement Host, string Key, int Index);
}
