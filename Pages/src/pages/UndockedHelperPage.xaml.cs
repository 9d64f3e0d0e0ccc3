/*
 * Control whose button asks MainWindow to focus the undocked window.
 */
using System.Windows;

namespace Pages
{
    /// <summary>
    /// Interaction logic for UndockedHelperPage.xaml
    /// </summary>
    public partial class UndockedHelperPage : System.Windows.Controls.UserControl
    {
        public UndockedHelperPage()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.FocusUndockedWindow();
        }
    }
}
