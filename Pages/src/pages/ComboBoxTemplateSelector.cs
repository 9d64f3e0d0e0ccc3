using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Pages
{
    /// <summary>
    /// Picks the ComboBox item template by where the item is shown: <see cref="DropdownItemsTemplate"/> inside the drop-down
    /// list, <see cref="SelectedItemTemplate"/> in the ComboBox's selection box.
    /// </summary>
    public class ComboBoxTemplateSelector : DataTemplateSelector
    {
        public DataTemplate DropdownItemsTemplate { get; set; }
        public DataTemplate SelectedItemTemplate { get; set; }

        /// <summary>
        /// Walks up from the container. A ComboBoxItem means the drop-down list. A ComboBox, or
        /// reaching the root, means the selection box.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            DependencyObject parent = container;
            while (parent != null && parent is not ComboBoxItem && parent is not ComboBox)
                parent = VisualTreeHelper.GetParent(parent);
            return parent is ComboBoxItem ? DropdownItemsTemplate : SelectedItemTemplate;
        }
    }
}
