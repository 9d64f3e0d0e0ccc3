using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using API;

namespace Pages
{
    public partial class UndockedFlexPanelWindow : Window
    {
        // Dictionary stores the UI elements of windows currently being shown to provide access to API calls.
        static readonly Dictionary<Device, Dictionary<string, UndockedFlexPanelWindow>> UndockedWindows = new();

        readonly string _fpKey;

        // Reference to the Device instance the window was launched from. 
        readonly Device _device;

        // Indicates whether the window is being closed due to an API call from Device.DockWindow().
        // If true, the close event will not trigger a call to API to dock the panel.
        private bool DockRequestedFromAPI;

        public UndockedFlexPanelWindow(ContentHostDefinition chd, FlexPanel fp, Device d)
        {
            InitializeComponent();

            this.AddChild(fp);
            this.Title = fp.TPTitle;

            _fpKey = chd.UniqueID;
            _device = d;

            if (!UndockedWindows.ContainsKey(d)) UndockedWindows.Add(d, new Dictionary<string, UndockedFlexPanelWindow>());
            // Registers this window under its device and panel ID, replacing any earlier window
            // for the same pair. Entries are removed only by the static Close.
            UndockedWindows[d][chd.UniqueID] = this;

            // Problem: when a window is created and the size set to content, the window manager uses a full refresh cycle to determine the 
            // window's actual size to give it. This means the window will first appear with size set to default, then update to its new size.
            // If the window is then set to its own size manually, an additional repaint is forced which creates an ugly flash.
            // Solution: For taller windows, do not set to content size, but rather set to an explicit size (perhaps with best-fit width?), so that the window manager
            // can immediately give it its proper size in one pass.

            // Height
            bool H_Higher = chd.H > SystemParameters.VirtualScreenHeight-40;
            // Width
            bool W_Wider = chd.W > SystemParameters.VirtualScreenWidth-10;
            // Example: with a 1080-high virtual screen, a 1200-high panel gets a fixed height of
            // 1040 and only its width sized to content.
            if (H_Higher) 
            {
                if (W_Wider)
                {
                    // Large window, set everything explicitly
                    SizeToContent = SizeToContent.Manual;
                    Height = SystemParameters.VirtualScreenHeight-40;
                    Width = SystemParameters.VirtualScreenWidth-10;
                    return;
                }
                else
                {
                    SizeToContent = SizeToContent.Width;
                    Height = SystemParameters.VirtualScreenHeight - 40;
                    return;
                }
                
            }
            // Only wider than the screen: the width is fixed and the height is sized to content.
            if (W_Wider)
            {
                SizeToContent = SizeToContent.Height;
                Width = SystemParameters.VirtualScreenWidth - 10;
                return;
            }

            // Default, window smaller than screen, size to content.
        }

        // When the window is closed, will need to undock the panel if closed because of user interaction
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // this is different than before because there's just one window I can close now.
            FlexPanel fp = Content as FlexPanel;
            // The panel is detached before closing so it can take a new parent when docked, since
            // an element has only one logical parent.
            RemoveLogicalChild(fp);
            Content = null;

            // Ok, there's no way to distinguish if the window is being closed because of the call to Close() (API) or not. 
            // We definitely don't want to recursively call the API anyways,
            // Will not dock helper calling Dock() if intent is to close anyways, such as from .Close()
            if (!DockRequestedFromAPI)
            {
                // Set first so that a later static Close for this panel does not call Close on the
                // window again.
                DockRequestedFromAPI = true;
                // Queued rather than called directly, so docking runs after the closing event has
                // finished.
                this.Dispatcher.BeginInvoke(() => { InternalAPI.Dock(_device, _fpKey); });
            }
        }
        #region Static Methods

        // This is called by API.Device.Close()... 
        internal static void Close(string fpKey, Device d)
        {
            if (UndockedWindows.TryGetValue(d, out Dictionary<string, UndockedFlexPanelWindow> undockedFlexPanels))
            {
                if (undockedFlexPanels.TryGetValue(fpKey, out UndockedFlexPanelWindow window))
                {
                    if (!window.DockRequestedFromAPI)
                    {
                        // Set before Close so the Closing handler skips its Dock call.
                        window.DockRequestedFromAPI = true;
                        window.Close();
                    }
                    undockedFlexPanels.Remove(fpKey);
                }
                // Drops the device entry once its last window is gone, so empty inner dictionaries
                // do not accumulate.
                if (undockedFlexPanels.Count == 0) UndockedWindows.Remove(d);
            }
        }

        // Raises an undocked window to active status.
        internal static void Activate(string flexName, Device d)
        {
            // Does nothing when the device or panel has no open undocked window.
            if (UndockedWindows.TryGetValue(d, out Dictionary<string, UndockedFlexPanelWindow> undockedFlexPanels) &&
                undockedFlexPanels.TryGetValue(flexName, out UndockedFlexPanelWindow window)) window.Activate();
        }
        #endregion
    }
}
