/*
 * Shows a capped, scrolling list of log messages and keeps the view pinned to the newest entry.
 * Messages is the list bound to statusLog, and each StatusUpdate appends to it and then scrolls to
 * the bottom once the ScrollViewer has loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Pages
{
    /// <summary>
    /// Interaction logic for statusbar.xaml
    /// </summary>
    public partial class ActivityLogPanel : UserControl
    {
        /// <summary>
        /// Starts false, so no update auto-scrolls until Sv_Loaded has captured the ScrollViewer
        /// and run the first scroll.
        /// </summary>
        private bool AtBottom = false;
        private ScrollViewer sv;

        public ObservableList<LogMessageViewModel> Messages { get; init; } = new();

        public ActivityLogPanel()
        {
            this.InitializeComponent();
            statusLog.ItemsSource = Messages;
        }

        private void ScrollToBottom()
        {
            AtBottom = false;
            //after we scroll to end we become "at bottom" again
            Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
            {
                // Send priority runs the scroll at once on the UI thread; sv stays null until
                // Sv_Loaded assigns it.
                sv?.ScrollToBottom();
                AtBottom = true;
                return;
            }));
        }

        public void StatusUpdate(IEnumerable<LogMessageViewModel> status)
        {
            if (!status.Any()) return;
            Messages.AddRange(status);
            if (AtBottom)
            {
                ScrollToBottom();
            }
        }

        public void StatusUpdate(LogMessageViewModel status)
        {
            Messages.Add(status);
            if (AtBottom)
            {
                ScrollToBottom();
            }
        }

        private void Sv_Loaded(object sender, RoutedEventArgs e)
        {
            sv = (ScrollViewer)sender;
            //after we load we become "at bottom"
            ScrollToBottom();
        }

    }
}
