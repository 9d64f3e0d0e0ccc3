/*
 * Ties a created control to its panel, INI record and path, and keeps IsEnabled and
 * PageReferenceToolTip in step with the visibility of the nested panels that enclose it. The
 * constructor subscribes to Visibility changes on each nested panel in the chain and computes the
 * initial state. Dispose removes the same handlers, which AddValueChanged would otherwise keep
 * holding.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace Pages
{
    public class ControlMessage : IDisposable, INotifyPropertyChanged
    {
        public ControlType ControlType { get; private set; }

        public FrameworkElement ControlInstance { get; private set; }

        public FlexPanel Parent { get; private set; }

        public ControlDefinition ControlINIData { get; private set; }

        public string ControlPath { get; private set; }

        public Rect Coords { get; private set; }

        public bool IsEnabled { get; private set; }

        public string PageReferenceToolTip { get; private set; }

        /// <summary>
        /// Walks upward from the owning panel, checking each panel that has a parent panel; the
        /// first one found hidden disables the control and names that panel in the tooltip. The
        /// topmost panel is never checked.
        /// </summary>
        private void OnPanelVisibilityChanged(object source, EventArgs e)
        {
            FlexPanel panel = Parent;
            while (panel.ParentPanel != null)
            {
                if (panel.Visibility != Visibility.Visible)
                {
                    PageReferenceToolTip = "Link not available because panel \"" + panel.PageData.UniqueID + "\" is not visible.";
                    IsEnabled = false;
                    OnPropertyChanged(nameof(PageReferenceToolTip), nameof(IsEnabled));

                    return;
                }
                else
                {
                    panel = panel.ParentPanel;
                }
            }

            // If the control is visibile
            PageReferenceToolTip = null;
            IsEnabled = true;
            OnPropertyChanged(nameof(PageReferenceToolTip), nameof(IsEnabled));

        }

        public ControlMessage(ControlType type, FrameworkElement ctrl, FlexPanel panel, ControlDefinition record, string uniquePath)
        {
            ControlType = type;
            ControlInstance = ctrl;
            Parent = panel;
            ControlINIData = record;
            ControlPath = uniquePath;
            // The hit rectangle is widened by 2 on each side; for example X=10 and W=50 give a
            // left edge of 8 and a width of 54.
            Coords = new Rect(record.X - 2, record.Y - 2, record.W + 4, record.H + 4);

            // A control on a top-level panel is always enabled and needs no subscriptions.
            if (panel.ParentPanel == null)
            {
                IsEnabled = true;
                PageReferenceToolTip = null;
            }
            else
            {
                DependencyPropertyDescriptor prop = DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(FlexPanel));
                // Registers on the starting panel and on each ancestor that has a parent, stopping
                // before the root, which matches the panels the handler inspects.
                do
                {
                    prop.AddValueChanged(panel, OnPanelVisibilityChanged);
                    panel = panel.ParentPanel;
                }
                while (panel.ParentPanel != null);
                // Runs the handler once to set the state for the panels' current visibility.
                OnPanelVisibilityChanged(null, null);
            }
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(params string[] properties)
        {
            foreach (string name in properties)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        private bool _disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// _disposed makes repeated calls harmless; the unsubscribe loop must walk the same chain
        /// as the constructor so that every handler is removed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                FlexPanel panel = Parent;
                if (panel.ParentPanel != null)
                {
                    DependencyPropertyDescriptor prop = DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(FlexPanel));
                    do
                    {
                        prop.RemoveValueChanged(panel, OnPanelVisibilityChanged);
                        panel = panel.ParentPanel;
                    }
                    while (panel.ParentPanel != null);
                }

                ControlInstance = null;
                Parent = null;
                ControlINIData = null;
                ControlPath = null;

            }
            _disposed = true;
        }
    }

}
