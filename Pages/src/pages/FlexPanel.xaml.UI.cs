/*
 * Holds the static registries that all panels share, plus each panel's dispose flag: page and
 * control maps per device, one cached brush per background image, counters that mute change events
 * raised by code, and text box edit snapshots keyed by control path.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ScottPlot.WPF;

namespace Pages
{
    public partial class FlexPanel
    {
        internal static System.EventHandler? OnUpdateDescription = null;

        internal static readonly Dictionary<Device, Dictionary<string, FlexPanel>> Pages = [];
        private static readonly Dictionary<string, ImageBrush> BackgroundBrushCache = [];
        private static readonly Dictionary<object, int> _inProgressUpdates = [];
        /// <summary>
        /// A single Style instance that every radio box adds to its own resources.
        /// </summary>
        private static readonly Style _itemWidth = new(typeof(ComboBoxItem))
        {
            Setters = { new Setter(FrameworkElement.MaxWidthProperty, 500.0) }
        };

        internal static readonly Dictionary<Device, Dictionary<string, ElementLookupStub>> ControlLookup = [];
        private static readonly Dictionary<string, TextBoxState> _tbState = [];
        private bool _disposed;

        public string TPTitle { get; internal set; } = "";
    }
}
