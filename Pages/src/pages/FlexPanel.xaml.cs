/*
 * Handles clicks on the radio buttons drawn inside a radio box's dropdown items.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Pages
{
    public partial class FlexPanel
    {
        private void RadioBox_Click(object sender, RoutedEventArgs e)
        {
            var data = (RadioButtonDataContext)((RadioButton)sender).DataContext;
            int idx = data.ComboBox.SelectedIndex;
            // Clicking the already selected entry raises SelectionChanged by hand, since WPF
            // raises none for an unchanged index, so the value is still pushed; the dropdown then
            // closes.
            if (data.Index != idx)
                data.ComboBox.SelectedIndex = data.Index;
            else
            {
                var items = new List<RadioButtonDataContext> { data };
                data.ComboBox.RaiseEvent(new SelectionChangedEventArgs(Selector.SelectionChangedEvent, items, items));
            }
            data.ComboBox.IsDropDownOpen = false;
        }
    }
}
