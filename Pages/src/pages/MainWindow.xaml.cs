/*
 * Hosts the application's main window and drives it through the static Instance. It builds the
 * device-selection, included-configuration and help menus. It loads and unloads profiles by
 * binding each device's pages into column 2 of mainPane and a navigation tree, then shows or hides
 * pages as the tree selection changes. Menu and toolbar handlers take StateMachine.UILock, run
 * device work through InternalAPI on a pool thread, and report failures to ErrorHandling with
 * numeric codes. Static helpers marshal title, status bar and message box updates onto the
 * dispatcher, while page undocking, boundary highlighting, GUI locking and cancellable waits share
 * the _lastPage and bCancelRequested state.
 */
using API;
using Microsoft.Win32;
using Nito.AsyncEx;
using Pages.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;
#nullable disable

namespace Pages
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region "Members"
        #region menu data
        /// <summary>
        /// The static constructor creates this window, and every static helper below reaches the
        /// window's controls through it.
        /// </summary>
        public static readonly MainWindow Instance;

        /// <summary>
        /// Overlay grid reused for each profile load: SetProfileChangingPage fills it and adds it
        /// to mainPane, and ClearProfileChangingPage removes it and empties it again.
        /// </summary>
        private static readonly Grid LoadingPanel;
        /// <summary>
        /// Placeholder shown in the page column while the selected page is hosted in an undocked
        /// window; the constructor adds it to mainPane once, and after that it is only toggled
        /// between Visible and Hidden.
        /// </summary>
        private static readonly UndockedHelperPage UndockedHelperPageInstance;

        private static bool autoUpdate;
        private static bool blockWrites;

        /// <summary>
        /// Choose which parts of the remembered file path SetTitle appends; the dTitle and fTitle
        /// click handlers keep them in step with the menu check marks.
        /// </summary>
        private static bool dirInTitle;
        private static bool fileInTitle;

        /// <summary>
        /// Makes the deferred ProfileLoading reset in Window_Loaded happen on the first Loaded
        /// event only, since Loaded can be raised again later.
        /// </summary>
        private static bool doOnce = true;

        private static About about;

        /// <summary>
        /// Activity panel placed in StatusBarSlot by the constructor; the UpdateStatusBar overloads
        /// post messages to it from any thread.
        /// </summary>
        private static readonly ActivityLogPanel statusBar;

        public static readonly RoutedCommand WriteAllRegistersCommand;
        public static readonly RoutedCommand ReadRegisterCommand;

        /// <summary>
        /// Stored in menu item Tags so that a shared click handler can tell command items apart
        /// from items whose Tag is a DeviceInfo or a file path.
        /// </summary>
        private enum MenuFunction
        {
            Exit,
            About,
            RefreshIncludedConfigurations,
            AddIncludedConfiguration
        }

        /// <summary>
        /// Remembered by SetTitle so that a call with null arguments, from the title option toggles
        /// or a log option change, can rebuild the title with the same file part.
        /// </summary>
        private static string lastFileOrIncludedConfigName;
        private static bool lastIsIncludedConfig;




        /// <summary>
        /// Page most recently shown in the main pane, with device roots excluded; the next
        /// selection uses it to hide that page, and dock/undock uses it to tell whether the
        /// affected page is the one on screen.
        /// </summary>
        private ContentHostDefinition _lastPage;
        /// <summary>
        /// Set by the cancel button; WaitSynchronously and WaitAsynchronously consume it, reset it
        /// and throw.
        /// </summary>
        private bool bCancelRequested;


        /// <summary>
        /// Buttons and separators from the most recent AddToolbarButtons call, where separator i
        /// sits directly after button i in the toolbar.
        /// </summary>
        private static Button[] toolbarButtons;
        private static Separator[] buttonSeparators;
        #endregion menu data
        #endregion Members

        #region "CTOR"
        /// <summary>
        /// The window is created last because its constructor adds UndockedHelperPageInstance and
        /// statusBar to its panels; creating Instance before them would find both fields still
        /// null.
        /// </summary>
        static MainWindow()
        {
            WriteAllRegistersCommand = new RoutedCommand();
            ReadRegisterCommand = new RoutedCommand();
            LoadingPanel = new Grid();
            UndockedHelperPageInstance = new UndockedHelperPage();
            statusBar = new ActivityLogPanel();
            Instance = new MainWindow();
        }

        public MainWindow()
        {
            // The window is sized from the virtual screen. Width is 1300 when the screen is wider
            // than 1300, 1106 when it is wider than 1106, and otherwise the full width (1920 gives
            // 1300, 1200 gives 1106, 1024 gives 1024). Height is 850 when the screen is taller
            // than 870, and otherwise 20 less (1080 gives 850, 800 gives 780), so this first
            // Height assignment is always replaced.
            Height = SystemParameters.VirtualScreenHeight;

            if (SystemParameters.VirtualScreenWidth > 1300)
            {
                Width = 1300;
            }
            else if (SystemParameters.VirtualScreenWidth > 1106)
            {
                Width = 1106;
            }
            else
            {
                Width = SystemParameters.VirtualScreenWidth;
            }

            if (SystemParameters.VirtualScreenHeight > 870)
            {
                Height = 850;
            }
            else
            {
                Height = SystemParameters.VirtualScreenHeight - 20;
            }

            // The named controls used below, such as aUpdate, mainPane and StatusBarSlot, are
            // available only after this call.
            InitializeComponent();

            // These page types raise static events when one of their controls is hovered, and the
            // shared handler shows that control's description in the help pane.
            UserControls.OnUpdateDescription += MouseoverControlUpdateDescription_Event;
            RawRegisters.OnUpdateDescription += MouseoverControlUpdateDescription_Event;
            FlexPanel.OnUpdateDescription += MouseoverControlUpdateDescription_Event;

            ActivityLog.LogOptionsChangedEvent += OnLogOptionsChanged;

            // All four menu options start checked, and the static flags are set to match so that
            // code reading them agrees with the menu.
            aUpdate.IsChecked = true;
            autoUpdate = true;

            bWrites.IsChecked = true;
            blockWrites = true;

            dTitle.IsChecked = true;
            dirInTitle = true;

            fTitle.IsChecked = true;
            fileInTitle = true;

            // The helper page shares column 2 with the device pages and stays hidden until an
            // undocked page is selected.
            UndockedHelperPageInstance.Visibility = Visibility.Hidden;
            Grid.SetColumn(UndockedHelperPageInstance, 2);
            mainPane.Children.Add(UndockedHelperPageInstance);

            StatusBarSlot.Children.Add(statusBar);

            // Passing null for both arguments makes SetTitle reuse the last file name and kind, so
            // only the parts chosen by the toggled option change.
            dTitle.Click += (s, e) => { dirInTitle = dTitle.IsChecked; SetTitle(null, null); };
            fTitle.Click += (s, e) => { fileInTitle = fTitle.IsChecked; SetTitle(null, null); };

            // These Tags send Exit and About through the MenuFunction branch of MenuItem_Click.
            mnuExit.Tag = MenuFunction.Exit;
            AboutInfo.Tag = MenuFunction.About;
        }
        #endregion "CTOR"

        #region Manual Initializations
        public void PrepareMenus()
        {
            // Appends the fixed items of the Select Device and Included Configurations menus
            // without clearing them, so this expects both menus to be empty. A failure in either
            // menu is reported with code 2000 instead of propagating.
            try
            {
                InitializeSelectDevicesMenu();
                InitializeIncludedConfigurationsMenu();
                ActivityLog.LogMessage($"Welcome to TICS Pro 2. Version -> {About.AssemblyVersion}, {About.AssemblyBuildDate}", LogLevel.Activity);
            }
            catch (Exception exception)
            {
                ErrorHandling.RaiseError(2000, exception.Message, exception);
            }
        }
        #endregion Manual Intializations

        #region window event handlers
        private void Window_Closed(object sender, EventArgs e)
        {
            // Closing the main window ends the whole application, not just this window.
            App.ApplicationExit();
        }

        #region "Fader experiement"
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
        #endregion "Fader experiement"

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // With no active profile, a recorded most-recent device makes the log report that the
            // device failed to load; without one, the log tells the user where to pick a device.
            if (StateMachine.ActiveProfile == null)
            {
                // First, try and load last used device
                if (FilePaths.GetMostRecentDevice() is { } device)
                {
                    ActivityLog.LogMessage($"Failed to load {device.MenuLabel}.", LogLevel.Activity);
                }
                else
                {
                    ActivityLog.LogMessage($"No profile loaded. Select a profile from the \"Select Device\" top menu above.", LogLevel.Activity);
                }
            }

            // Next runs after the window has loaded. Important for passing events between our loader and the page
            if (doOnce)
            {
                // Background priority queues the reset behind pending work of higher priority,
                // such as layout and rendering, so ProfileLoading clears only after the loaded
                // window has processed that work.
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    StateMachine.ProfileLoading = false;
                }, DispatcherPriority.Background);

                doOnce = false;
            }
        }
        #endregion window event handlers

        #region Top menu methods

        #region "Select" menu methods

        #region Find and load Devices
        /// <summary>
        /// Detaches MenuItem_Click from items whose Tag is a DeviceInfo and clears their Tag,
        /// recursing only into such items. Category items with no Tag and separators are passed
        /// over, and fromIndex lets the caller skip leading fixed items.
        /// </summary>
        private void UnregisterClickEvent(ItemCollection items, int fromIndex = 0)
        {
            for (int i = fromIndex; i < items.Count; i++)
            {
                if (items[i] is MenuItem menuItem && menuItem.Tag is DeviceInfo)
                {
                    menuItem.Click -= MenuItem_Click;
                    menuItem.Tag = null;
                    if (menuItem.HasItems)
                    {
                        UnregisterClickEvent(menuItem.Items);
                        menuItem.Items.Clear();
                    }
                }
            }
        }
        private void DestroySelectDevicesMenu()
        {
            // Before the first InitializeSelectDevicesMenu call there is nothing to release.
            if (!menuDeviceSelect.HasItems)
            {
                return;
            }

            // Starting at 2 skips Refresh and Import. The three command items are then detached by
            // index, which relies on InitializeSelectDevicesMenu adding them in the order Refresh,
            // Import, Delete.
            UnregisterClickEvent(menuDeviceSelect.Items, 2);

            (menuDeviceSelect.Items[0] as MenuItem).Click -= RefreshDevicesEvent;
            (menuDeviceSelect.Items[1] as MenuItem).Click -= ImportUserDeviceEvent;
            (menuDeviceSelect.Items[2] as MenuItem).Click -= DeleteUserDeviceEvent;
            // Clearing lets InitializeSelectDevicesMenu rebuild from scratch; the Recent Devices
            // submenu and its entries are removed with everything else.
            menuDeviceSelect.Items.Clear();
        }
        private void InitializeSelectDevicesMenu()
        {
            #region local function for recursion
            // Builds the menu depth-first: category submenus come first, ordered by key, then the
            // node's devices in their Sort order. A separator sits between the two only when both
            // exist, so a node with categories B and A and devices X and Y yields A, B, separator,
            // X, Y.
            void PopulateSelectDevicesMenu(MenuItem menu, MenuCategoryTreeNode node)
            {
                foreach ((string label, MenuCategoryTreeNode childNode) in node.Children
                    .OrderBy(x => x.Key)) // Order alphabetically
                {
                    MenuItem childMenu = new() { Header = label };
                    PopulateSelectDevicesMenu(childMenu, childNode);
                    menu.Items.Add(childMenu);
                }

                if (node.Devices.Count == 0)
                {
                    return;
                }

                if (node.Devices.Count > 1)
                {
                    // Sorting is skipped for a single device because one element is already in
                    // order.
                    node.Devices.Sort();
                }

                if (node.Children.Count > 0)
                {
                    menu.Items.Add(new Separator());
                }

                foreach (DeviceInfo d in node.Devices)
                {
                    // A device whose minimum binary version is above the running assembly version
                    // is still listed, but disabled, with a tooltip naming the version it needs.
                    bool IsCompatible = d.MinimumCompatibleBinaryVersion <= About.AssemblyVersion;

                    MenuItem childItem = new() { Header = d.MenuLabel, Tag = d, IsEnabled = IsCompatible, ToolTip = IsCompatible ? null : $"Device version requires a newer version of TICS Pro (v{d.MinimumCompatibleBinaryVersion})." };
                    childItem.Click += MenuItem_Click;
                    menu.Items.Add(childItem);
                }
            }
            #endregion local function for recursion

            // The fixed items are added in a set layout: 0 Refresh, 1 Import, 2 Delete, 3
            // separator, 4 Recent Devices, 5 separator, then the device tree.
            // DestroySelectDevicesMenu and both UpdateRecentDevicesMenu overloads index into this
            // layout.
            MenuItem menuItem = new() { Header = "Refresh Devices" };
            menuItem.Click += RefreshDevicesEvent;
            menuDeviceSelect.Items.Add(menuItem);

            menuItem = new() { Header = "Import Device" };
            menuItem.Click += ImportUserDeviceEvent;
            menuDeviceSelect.Items.Add(menuItem);

            menuItem = new() { Header = "Delete Device(s)", IsEnabled = false, ToolTip = "This capability will be enabled in a future update." };
            menuItem.Click += DeleteUserDeviceEvent;
            menuDeviceSelect.Items.Add(menuItem);

            menuDeviceSelect.Items.Add(new Separator());

            // Stays disabled until one of the UpdateRecentDevicesMenu overloads fills it.
            menuItem = new() { Header = "Recent Devices", IsEnabled = false };
            menuDeviceSelect.Items.Add(menuItem);

            menuDeviceSelect.Items.Add(new Separator());

            PopulateSelectDevicesMenu(menuDeviceSelect, FilePaths.GetDeviceMenuTree());
        }
        /// <summary>
        /// Replaces the whole recent list with the given devices in the given order, and enables
        /// the submenu even when the list is empty.
        /// </summary>
        public static void UpdateRecentDevicesMenu(List<DeviceInfo> recentDevices)
        {
            MenuItem recentMenu = (MenuItem)Instance.menuDeviceSelect.Items[4];
            recentMenu.Items.Clear();

            foreach (DeviceInfo item in recentDevices)
            {
                MenuItem childItem = new() { Header = item.MenuLabel, Tag = item };
                childItem.Click += Instance.MenuItem_Click;
                recentMenu.Items.Add(childItem);
            }

            recentMenu.IsEnabled = true;
        }
        /// <summary>
        /// Puts info first and keeps at most five entries: when five are present, the fifth (index
        /// 4) is dropped before the insert, so the count returns to five. It does not check whether
        /// info is already listed, so the same device can appear twice.
        /// </summary>
        public static void UpdateRecentDevicesMenu(DeviceInfo info)
        {
            MenuItem recentMenu = (MenuItem)Instance.menuDeviceSelect.Items[4];
            if (recentMenu.Items.Count == 5)
            {
                recentMenu.Items.RemoveAt(4);
            }

            MenuItem childItem = new() { Header = info.MenuLabel, Tag = info };
            childItem.Click += Instance.MenuItem_Click;
            recentMenu.Items.Insert(0, childItem);

            recentMenu.IsEnabled = true;
        }
        #endregion Find and load Devices

        #region Load Part Info to the "Help" menu
        internal void InitializeHelpMenu(INIParser.ConfigFileReader profileINI)
        {
            // Links come from the LINKS section of the profile data. A null reader or a missing
            // section clears all three, and any item whose link is null or empty is collapsed.
            // HelpMenu_Click opens whatever the Tag holds.
            if (profileINI is not null && profileINI.TryGetSection("LINKS", out INIParser.Section section))
            {
                ProductFolder.Tag = section.GetString("PRODUCT_FOLDER", true);
                DataSheet.Tag = section.GetString("DATASHEET", true);
                UserGuide.Tag = section.GetString("USERGUIDE", true);
            }
            else
            {
                ProductFolder.Tag = null;
                DataSheet.Tag = null;
                UserGuide.Tag = null;
            }

            ProductFolder.Visibility = string.IsNullOrEmpty((string)ProductFolder.Tag) ? Visibility.Collapsed : Visibility.Visible;
            DataSheet.Visibility = string.IsNullOrEmpty((string)DataSheet.Tag) ? Visibility.Collapsed : Visibility.Visible;
            UserGuide.Visibility = string.IsNullOrEmpty((string)UserGuide.Tag) ? Visibility.Collapsed : Visibility.Visible;

            // The manual is looked up by a relative file name, so it resolves against the
            // process's current directory.
            if (System.IO.File.Exists("TICS Pro 2 GUI - User Manual.pdf"))
            {
                UserManual.Tag = "TICS Pro 2 GUI - User Manual.pdf";
                UserManual.Visibility = Visibility.Visible;
            }
            else
            {
                UserManual.Tag = null;
                UserManual.Visibility = Visibility.Collapsed;
            }
        }
        #endregion Load Part Info to the "Help" menu

        #region "Included Configurations" menu methods

        #region Create Sub-Menus
        private MenuItem CreateIncludedConfigurationMenuItem(IncludedConfigViewModel dc)
        {
            // Builds one menu item recursively: a node with children becomes a submenu, and a leaf
            // becomes a clickable item whose Tag holds its file path for
            // IncludedConfiguration_OnClick.
            MenuItem c;
            if (dc.Children.Length > 0)
            {
                // Doubling underscores stops WPF from treating the first one as an access-key
                // marker, so labels show their underscores literally.
                c = new MenuItem() { Header = dc.Label.Replace("_", "__") };

                // A single separator splits a leading run of TIDefined children from the rest, so
                // children flagged T, T, F, T come out as T, T, separator, F, T. When the first
                // child is not TIDefined, no separator is added at all.
                bool firstRun = dc.Children[0].TIDefined;
                for (int i = 0; i < dc.Children.Length; ++i)
                {
                    IncludedConfigViewModel child = dc.Children[i];
                    if (firstRun && !child.TIDefined)
                    {
                        firstRun = false;
                        c.Items.Add(new Separator());
                    }
                    c.Items.Add(CreateIncludedConfigurationMenuItem(child));
                }
            }
            else
            {
                // Only .tcs and .tp2 files, compared case-insensitively, are enabled; leaves for
                // any other file are listed greyed out.
                c = new MenuItem()
                {
                    Header = dc.Label.Replace("_", "__"),
                    IsEnabled = dc.File.EndsWith(".tcs", StringComparison.OrdinalIgnoreCase) || dc.File.EndsWith(".tp2", StringComparison.OrdinalIgnoreCase),
                    Tag = dc.File
                };
                c.Click += IncludedConfiguration_OnClick;
            }
            return c;
        }
        private void InitializeIncludedConfigurationsMenu()
        {
            // Adds the three fixed items, all disabled: 0 reloads the .tcb file, whose Tag is set
            // later to its path; 1 adds a custom configuration; 2 refreshes.
            // PopulateIncludedConfigurationsMenu and DestroyIncludedConfigurationsMenu assume
            // these three come first.
            MenuItem menuItem = new() { Header = "Reload Last Exit State (.tcb)", IsEnabled = false };
            menuItem.Click += IncludedConfiguration_OnClick;
            includedConfigurations.Items.Add(menuItem);

            menuItem = new() { Header = "Add Custom Included Configuration", Tag = MenuFunction.AddIncludedConfiguration, IsEnabled = false, ToolTip = "This feature will be added in a future update." };
            menuItem.Click += IncludedConfiguration_OnClick;
            includedConfigurations.Items.Add(menuItem);

            menuItem = new() { Header = "Refresh Included Configurations", Tag = MenuFunction.RefreshIncludedConfigurations, IsEnabled = false };
            menuItem.Click += IncludedConfiguration_OnClick;
            includedConfigurations.Items.Add(menuItem);
        }
        private void PopulateIncludedConfigurationsMenu(Device d)
        {
            // Toggle the TCB load menu
            string tcbPath = d.DeviceInfo.TCBPath;
            // Item 0's Tag becomes the device's .tcb path, so clicking it loads that file through
            // the string-Tag branch. It is enabled only if the file exists, and Refresh (item 2)
            // is enabled once any device has been populated.
            var tcbLoadMenu = (MenuItem)includedConfigurations.Items[0];
            tcbLoadMenu.Tag = tcbPath;
            tcbLoadMenu.IsEnabled = System.IO.File.Exists(tcbPath);
            (includedConfigurations.Items[2] as MenuItem).IsEnabled = true;

            //Create Included Configurations menu.
            int numIncludedConfigs = d.IncludedConfigs.Length;

            // Each device's configurations follow a separator, and within them the TIDefined split
            // matches CreateIncludedConfigurationMenuItem. With several devices, each call appends
            // its own block after the previous device's block.
            if (numIncludedConfigs > 0)
            {
                includedConfigurations.Items.Add(new Separator());

                bool firstRun = d.IncludedConfigs[0].TIDefined;
                for (int i = 0; i < numIncludedConfigs; ++i)
                {
                    IncludedConfigViewModel dc = d.IncludedConfigs[i];
                    if (firstRun && !dc.TIDefined)
                    {
                        firstRun = false;
                        includedConfigurations.Items.Add(new Separator());
                    }
                    includedConfigurations.Items.Add(CreateIncludedConfigurationMenuItem(dc));
                }
            }
        }
        #endregion Create Sub-Menus

        #region Releasing handlers and memory during Profile Unload
        /// <summary>
        /// Detaches IncludedConfiguration_OnClick from every item at every depth, then either
        /// empties the menu completely or resets it to the three fixed items, all disabled.
        /// </summary>
        private void DestroyIncludedConfigurationsMenu(bool completely)
        {
            void UnregisterClickEvent(ItemCollection items)
            {
                foreach (object item in items)
                {
                    if (item is MenuItem menuItem)
                    {
                        menuItem.Click -= IncludedConfiguration_OnClick;
                        if (menuItem.HasItems)
                        {
                            UnregisterClickEvent(menuItem.Items);
                            menuItem.Items.Clear();
                        }
                    }
                }
            }

            if (!includedConfigurations.HasItems)
            {
                return;
            }
            UnregisterClickEvent(includedConfigurations.Items);

            if (completely)
            {
                includedConfigurations.Items.Clear();
            }
            else
            {
                // Clear all except the first three fixed items, starting with "...Reload Last Exit State (.tcb)"
                for (int i = 0; i < 3; i++)
                {
                    MenuItem tcbLoadMenu = (MenuItem)includedConfigurations.Items[i];
                    // The recursive detach above also removed the handler from the fixed items, so
                    // it is attached again here; without this they would stop responding after the
                    // next populate.
                    tcbLoadMenu.Click += IncludedConfiguration_OnClick;
                    tcbLoadMenu.IsEnabled = false;
                }
                ((MenuItem)includedConfigurations.Items[0]).Tag = null;
                // Item 0's Tag was cleared just above to drop the old .tcb path, while items 1 and
                // 2 keep their MenuFunction Tags. Items are then removed at index 3 until only
                // three remain, so with seven items RemoveAt(3) runs four times.
                int i2 = includedConfigurations.Items.Count;
                for (; i2 > 3; i2--)
                {
                    includedConfigurations.Items.RemoveAt(3);
                }
            }
        }
        #endregion Releasing handlers and memory during Profile Unload

        #region Events
        private void ReadRegister_Click(object sender, RoutedEventArgs e)
        {
        }

        private async void ReadRegister_Click(object sender, ExecutedRoutedEventArgs e)
        {
            // Reads from hardware whatever field or register has keyboard focus. A focused
            // register row reads that address on the device of the selected page. Any other
            // supported control yields its Tag, or a Counter's Tag for the Counter's value box,
            // and the read runs on a pool thread while UILock is held.
            var focusedElement = FocusManager.GetFocusedElement(this);
            object dataContext = null;

            // With nothing focused, the hint is logged and the method returns before taking the
            // lock.
            if(focusedElement == null)
            {
                 ActivityLog
                    .LogMessage($"Nothing is selected. Select a field or register first.", LogLevel.Activity);               
                return;
            }
            else if (focusedElement is System.Windows.Controls.ListViewItem item && item.DataContext is RegisterViewModel rvm)
            {
                // The device comes from the currently selected page, and the lookup uses an empty
                // name when no page is selected.
                var d = InternalAPI.GetDeviceFromName(GetSelectedPageAsContentHostDefinition()?.DeviceName ?? "")!;
 
                // The lock is held until the method returns, because the using declaration
                // disposes it at the end of scope; register reads and other operations that take
                // UILock therefore wait for each other.
                using var _ = await StateMachine.UILock
                    .LockAsync()
                    ;
                await Task.Run(async () =>
                {
                    try
                    {
                        InternalAPI.ReadRegister(d, rvm.Address);

                        // After the read on the pool thread, the UI refresh is marshalled back to
                        // the dispatcher.
                        await Dispatcher.InvokeAsync(d.PythonUpdateUI);

                    }
                    catch (Exception error)
                    {
                        ErrorHandling.RaiseError(5000, "Read Field Register(s) menu or shortcut key invocation, register " + rvm.AddressText, error);
                    }
                })
                    ;

                return;
            }
            else if (focusedElement is TextBox t && t.Name == "TextBoxValue")
            {
                // Only a TextBox named TextBoxValue whose parent is a Grid counts: inside a
                // Counter the Counter's Tag is used, otherwise the box's own Tag. Any other
                // TextBox leaves dataContext null and ends in the not-linked message inside the
                // task.
                if (t.Parent is Grid g)
                {
                    if (g.Parent is Counter c)
                    {
                        dataContext = c.Tag;
                    }
                    else
                    {
                        dataContext = t.Tag;
                    }
                }
            }
            else if (focusedElement is CheckBox cb)
            {
                dataContext = cb.Tag;
            }
            else if (focusedElement is ComboBox combo)
            {
                dataContext = combo.Tag;
            }
            else if(focusedElement is ListBox list)
            {
                dataContext = list.Tag;
            }
            else
            {
                ActivityLog
                    .LogMessage($"Focused control is not linked to a field or register map entity.", LogLevel.Activity);
                return;
            }
    
            using var __ = await StateMachine.UILock
                .LockAsync()
                ;
            await Task.Run(() =>
            {
                try
                {
                    // IMappedField is tested before FieldViewModel, so a Tag that is both reads as
                    // a mapped field. The error branches below test in the same order to name the
                    // field in the code 5000 message.
                    if (dataContext is IMappedField mappedField)
                    {
                        InternalAPI.ReadFieldValue(mappedField);
                    }
                    else if (dataContext is FieldViewModel fvm)
                    {
                        InternalAPI.ReadFieldValue(fvm.Field);
                    }
                    else
                    {
                        ActivityLog
                            .LogMessage($"Focused control is not linked to a field or register map entity.", LogLevel.Activity);
                    }
                }
                catch (Exception error)
                {
                    if (dataContext is IMappedField mappedField)
                    {
                        ErrorHandling.RaiseError(5000, $"Read Field Register(s) menu or shortcut key invocation, field \"{mappedField.Name}\"", error);
                    }
                    else if (dataContext is FieldViewModel fvm)
                    {
                        ErrorHandling.RaiseError(5000, $"Read Field Register(s) menu or shortcut key invocation, field \"{fvm.Field.Name}\"", error);
                    }
                    else
                    {
                        ErrorHandling.RaiseError(5000, $"Read Field Register(s) menu or shortcut key invocation, unknown failure", error);
                    }
                }
            })
                ;
        }
        private async void MenuItem_Click(object sender, RoutedEventArgs e)
        {

            // Handles device menu entries, whose Tag is a DeviceInfo, and the Exit and About
            // commands. Any other Tag, such as the null Tag on category items, does nothing.
            MenuItem menuItem = (MenuItem)sender;
            if (menuItem.Tag is DeviceInfo info)
            {
                using var _ = await StateMachine.UILock
                    .LockAsync()
                    ;

                await Task.Run(() =>
                {
                    try
                    {
                        InternalAPI.LoadProfile(info);
                    }
                    catch (Exception error)
                    {
                        // This lambda runs on a pool thread, so removing the loading overlay goes
                        // through the dispatcher. ProfileLoading is also reset so the window does
                        // not stay in the loading state after a failed load.
                        ErrorHandling.RaiseError(2004, error.Message, error);
                        Application.Current.Dispatcher.Invoke(ClearProfileChangingPage);
                        StateMachine.ProfileLoading = false;
                    }
                })
                    ;
            }
            else
            {
                object t = menuItem.Tag;
                if (t is MenuFunction)
                {
                    switch ((MenuFunction)t)
                    {
                        case MenuFunction.Exit:
                            App.ApplicationExit();
                            break;
                        case MenuFunction.About:
                            // About is shown modally with the main window as owner, and the field
                            // is cleared once the dialog closes.
                            about = new About
                            {
                                Owner = Instance
                            };
                            about.ShowDialog();
                            about = null;
                            break;
                    }
                }
            }
        }
        private async void IncludedConfiguration_OnClick(object sender, RoutedEventArgs e)
        {

            MenuItem menuItem = (MenuItem)sender;
            // A string Tag is a configuration path, from an included configuration or the .tcb
            // item. A MenuFunction Tag selects Refresh or Add. A null Tag, as on the .tcb item
            // before a profile is loaded, does nothing.
            if (menuItem.Tag is string path)
            {// Included component configurations
                using var _ = await StateMachine.UILock
                    .LockAsync()
                    ;

                await Task.Run(() =>
                {
                    try
                    {
                        InternalAPI.LoadConfiguration(path);
                    }
                    catch (Exception error)
                    {
                        ErrorHandling.RaiseError(2005, error.Message, error);
                    }
                })
                    ;
            }
            else
            {
                object t = menuItem.Tag;
                if (t is MenuFunction)
                {
                    switch ((MenuFunction)t)
                    {
                        case MenuFunction.RefreshIncludedConfigurations:
                            {
                                // Refresh rebuilds the menu under UILock: it resets to the three
                                // fixed items, then regenerates and re-appends each device's
                                // entries. A failing device is reported with code 1002, and the
                                // remaining devices are still processed.
                                using var D_ = await StateMachine.UILock
                                    .LockAsync()
                                    ;
                                if (StateMachine.ActiveProfile is { } p)
                                {
                                    DestroyIncludedConfigurationsMenu(false);

                                    foreach (var d in p.Devices)
                                    {
                                        try
                                        {
                                            d.CreateIncludedConfigsMenuItems();
                                            PopulateIncludedConfigurationsMenu(d);
                                        }
                                        catch (Exception error)
                                        {
                                            ErrorHandling.RaiseError(1002, error.Message, error);
                                        }
                                    }
                                }
                            }
                            break;
                        case MenuFunction.AddIncludedConfiguration:
                            ActivityLog.LogMessage($"Not yet implemented!", LogLevel.Activity);
                            break;
                    }
                }
            }
        }
        #endregion Events


        #endregion "Included Configurations" menu methods

        #region "File" menu methods
        private static bool? CheckLoadedProfileToBeDeletedAndUnload(DeviceInfo info)
        {
            // Returns one of three results. Null means no profile is active or none of its devices
            // matches info by both name and version. False means the user declined to unload. True
            // means the active profile has been unloaded.
            Profile p = StateMachine.ActiveProfile;
            bool loadedProfileBeingDeleted = p is null ? false : p.Devices.Any(x => x.DeviceInfo.Name == info.Name && x.DeviceInfo.Version == info.Version);
            if (loadedProfileBeingDeleted)
            {
                MessageBoxResult result = MessageBox.Show("The active profile includes a device \"" + info.MenuLabel + "\" to be deleted. Unload the active profile?",
                    "Unload Active Profile?", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result != MessageBoxResult.Yes)
                {
                    return false;
                }
                InternalAPI.UnloadProfile();
                return true;
            }
            return null;
        }
        private async void ImportUserDeviceEvent(object sender, RoutedEventArgs e)
        {
            // The import takes several steps: choose a zip file, read its device info and any
            // installed device with the same identity, clear the way for replacing that device,
            // install the new one, rescan the devices, rebuild the Select Device menu and offer to
            // switch to the new device.
            using var _ = await StateMachine.UILock
                .LockAsync()
                ;

            try
            {
                OpenFileDialog openFileDialog = new()
                {
                    DefaultExt = ".zip",
                    Filter = "Device Archive (.zip)|*.zip"
                };
                if (openFileDialog.ShowDialog() != true)
                {
                    ActivityLog.LogMessage("Import Device cancelled by user - no device selected for import.", LogLevel.Activity);
                    return;
                }

                // A false return ends the import without anything being logged here.
                if (!FilePaths.TryGetDeviceInfoFromZipArchive(openFileDialog.FileName, out DeviceInfo importDeviceInfo, out DeviceInfo existingDeviceInfo))
                {
                    return;
                }

                // Stays null when there is no existing device, so the later switch prompt is then
                // always shown.
                bool? loadedProfile = null;
                if (existingDeviceInfo is not null)
                {
                    loadedProfile = CheckLoadedProfileToBeDeletedAndUnload(existingDeviceInfo);
                    if (loadedProfile is false)
                    {
                        ActivityLog.LogMessage($"Import Devices cancelled by user - active profile includes a device \"" + existingDeviceInfo.MenuLabel + "\" that must be unloaded.", LogLevel.Activity);
                        return;
                    }
                    // The folder-deletion confirmation is asked only when the existing device was
                    // not part of the active profile; if it was, agreeing to unload already stood
                    // in for that confirmation.
                    if (loadedProfile is null && MessageBox.Show($"Existing profile \"{existingDeviceInfo.MenuLabel}\" and contents of the folder \"{existingDeviceInfo.DeviceDirectory}\" will be deleted and replaced by newly imported device. Continue?",
                            "Import Device", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.Cancel)
                    {
                        ActivityLog.LogMessage($"Import Device cancelled by user - deletion of existing folder \"" + existingDeviceInfo.DeviceDirectory + "\" cancelled.", LogLevel.Activity);
                        return;
                    }
                }

                DeviceInfo info = FilePaths.InstallDeviceFromZipArchive(openFileDialog.FileName, importDeviceInfo, existingDeviceInfo);

                FilePaths.RefreshDevicePaths();
                DestroySelectDevicesMenu();
                InitializeSelectDevicesMenu();

                string msg = $"Device \"{info.MenuLabel}\" {(existingDeviceInfo is not null ? "re-" : "")}imported successfully.";
                ActivityLog.LogMessage(msg, LogLevel.Activity);

                try
                {
                    // If the import unloaded the active profile, the new device loads without
                    // asking; otherwise the user decides. Load failures use code 2004 and clean up
                    // the loading state, while failures earlier in the import use code 2009.
                    if (loadedProfile is true || MessageBoxResult.Yes == MessageBox.Show(msg + "\n\nSwitch to imported device?",
                        "Switch to imported device?", MessageBoxButton.YesNo, MessageBoxImage.Question))
                    {
                        InternalAPI.LoadProfile(info);
                    }
                }
                catch (Exception error)
                {
                    ErrorHandling.RaiseError(2004, error.Message, error);
                    Application.Current.Dispatcher.Invoke(ClearProfileChangingPage);
                    StateMachine.ProfileLoading = false;
                }
            }
            catch (Exception error)
            {
                ErrorHandling.RaiseError(2009, error.Message, error);
            }
        }
        private async void DeleteUserDeviceEvent(object sender, RoutedEventArgs e)
        {
            using var _ = await StateMachine.UILock
                .LockAsync()
                ;

            // The dialog lists every known device; cancelling it or selecting nothing logs a
            // message and returns before anything is touched.
            var dialog = new DeleteUserDevice(FilePaths.AllDevices.Values);
            bool? result = dialog.ShowDialog();
            if (!result.GetValueOrDefault())
            {
                ActivityLog.LogMessage("Delete Device(s) cancelled by user.", LogLevel.Activity);
                return;
            }

            List<DeviceInfo> devicesToDelete = dialog.GetSelectedItems();
            if (devicesToDelete.Count == 0)
            {
                ActivityLog.LogMessage("Delete Device(s) cancelled by user - no devices selected.", LogLevel.Activity);
                return;
            }

            try
            {
                // The loop stops at the first device that causes the active profile to be
                // unloaded, because once nothing is loaded the remaining devices cannot be in use.
                // A refusal for any device cancels the whole deletion before any files are
                // removed.
                foreach (DeviceInfo info in devicesToDelete)
                {
                    bool? loadedProfile = CheckLoadedProfileToBeDeletedAndUnload(info);
                    if (loadedProfile is true)
                    {
                        // The hovered-control text referred to pages that were just unloaded, so
                        // it is cleared.
                        controlDescription.Text = "";
                        break;
                    }
                    else if (loadedProfile is false)
                    {
                        ActivityLog.LogMessage("Delete Device(s) cancelled by user - active profile includes a device \"" + info.MenuLabel + "\" which must be unloaded.", LogLevel.Activity);
                        return;
                    }
                }
                FilePaths.DeleteDevices(devicesToDelete);
                DestroySelectDevicesMenu();
                InitializeSelectDevicesMenu();
            }
            catch (Exception error)
            {
                ErrorHandling.RaiseError(2010, error.Message, error);
            }
        }
        private async void RefreshDevicesEvent(object sender, RoutedEventArgs e)
        {
            using var _ = await StateMachine.UILock
                .LockAsync()
                ;

            try
            {
                // Rescans the device folders and rebuilds the menu; this also discards the Recent
                // Devices entries that the UpdateRecentDevicesMenu overloads added.
                FilePaths.RefreshDevicePaths();

                DestroySelectDevicesMenu();
                InitializeSelectDevicesMenu();

                ActivityLog.LogMessage("Devices refreshed successfully.", LogLevel.Activity);
            }
            catch (Exception error)
            {
                ErrorHandling.RaiseError(2011, error.Message, error);
            }
        }
        private async void WriteAllRegisters_Click(object sender, RoutedEventArgs e)
        {
            // Checked before taking the lock, so with no profile nothing waits on UILock.
            if (null == StateMachine.ActiveProfile)
            {
                ActivityLog.LogMessage($"Unable to write all registers: no profile is active.", LogLevel.Warning);
                return;
            }

            using var _ = await StateMachine.UILock
                .LockAsync()
                ;

            await Task.Run(() =>
            {
                try
                {
                    // Writes only the first device of the active profile.
                    InternalAPI.WriteAllRegisters(StateMachine.ActiveProfile.Devices[0]);
                }
                catch (Exception error)
                {
                    ErrorHandling.RaiseError(2008, error.Message, error);
                }
            })
                ;
        }

        
        private void CommunicationInterface_Click(object sender, RoutedEventArgs e)
        {
            // Keeps a single communication window: an existing Instance is brought forward, and
            // otherwise a new non-modal window owned by this one is shown.
            if (USBCommunication.Instance is not null)
            {
                USBCommunication.Instance.Activate();
            }
            else
            {
                (new USBCommunication() { Owner = this }).Show();
            }
        }
        private async void LoadMenu_Click(object sender, RoutedEventArgs e)
        {
            if (null == StateMachine.ActiveProfile)
            {
                ActivityLog.LogMessage($"Unable to load profile: no profile is active.", LogLevel.Warning);
                return;
            }

            using var _ = await StateMachine.UILock
                .LockAsync()
                ;

            // Accepts .tcs, .tp2 and .tcb files. The dialog runs on the UI thread while UILock is
            // held, and loading runs on a pool thread with errors reported as code 2004.
            OpenFileDialog dlg = new()
            {
                DefaultExt = ".tp2",
                Filter = "TICS Pro Configuration File (*.tcs;*.tp2;*.tcb) |*.tcs;*.tp2;*.tcb"
            };

            if (dlg.ShowDialog() != true)
            {
                ActivityLog.LogMessage($"Load Profile canceled (no file selected).", LogLevel.Activity);
                return;
            }

            await Task.Run(() =>
            {
                try
                {
                    InternalAPI.LoadConfiguration(dlg.FileName);
                }
                catch (Exception error)
                {
                    ErrorHandling.RaiseError(2004, error.Message, error);
                }
            })
                ;
        }
        private async void SaveMenu_Click(object sender, RoutedEventArgs e)
        {
            if (null == StateMachine.ActiveProfile)
            {
                ActivityLog.LogMessage($"Unable to save profile: no profile is active.", LogLevel.Warning);
                return;
            }

            using var _ = await StateMachine.UILock
                .LockAsync()
                ;

            // The suggested file name is the profile name, and only .tp2 is offered.
            SaveFileDialog dlg = new()
            {
                FileName = StateMachine.ActiveProfile.Name,
                DefaultExt = ".tp2",
                Filter = "TICS Pro 2 Configuration FileName |*.tp2"
            };
            if (dlg.ShowDialog() != true)
            {
                ActivityLog.LogMessage($"Save Profile canceled (no file specified).", LogLevel.Activity);
                return;
            }

            await Task.Run(() =>
            {
                try
                {
                    InternalAPI.SaveConfiguration(dlg.FileName);
                }
                catch (Exception error)
                {
                    ErrorHandling.RaiseError(2006, error.Message, error);
                }
            })
                ;
        }
        public async void ImportRegisters_Click(object sender, RoutedEventArgs e)
        {
            if (null == StateMachine.ActiveProfile)
            {
                ActivityLog.LogMessage($"Unable to import registers: no profile is active.", LogLevel.Warning);
                return;
            }

            using var _ = await StateMachine.UILock
                .LockAsync()
                ;

            OpenFileDialog dlg = new()
            {
                DefaultExt = ".txt",
                Filter = "Text documents (.txt)|*.txt"
            };
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            await Task.Run(() =>
            {
                try
                {
                    // Imports into the first device of the active profile only; unlike Load and
                    // Save, a cancelled dialog returns without logging anything.
                    InternalAPI.ImportRegisters(StateMachine.ActiveProfile.Devices[0], dlg.FileName, false);
                }
                catch (Exception error)
                {
                    ErrorHandling.RaiseError(2002, error.Message, error);
                }
            })
                ;
        }
        public async void ExportRegisters_Click(object sender, RoutedEventArgs e)
        {
            if (null == StateMachine.ActiveProfile)
            {
                ActivityLog.LogMessage($"Unable to export registers: no profile is active.", LogLevel.Warning);
                return;
            }

            using var _ = await StateMachine.UILock
                .LockAsync()
                ;

            // The suggested name is the profile name followed by _HexRegisterValues, and the
            // export covers the first device only.
            SaveFileDialog dlg = new()
            {
                FileName = StateMachine.ActiveProfile.Name + "_HexRegisterValues",
                DefaultExt = ".txt",
                Filter = "Text documents (.txt)|*.txt"
            };
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            await Task.Run(() =>
            {
                try
                {
                    InternalAPI.ExportRegisters(StateMachine.ActiveProfile.Devices[0], dlg.FileName);
                }
                catch (Exception error)
                {
                    ErrorHandling.RaiseError(2003, error.Message, error);
                }
            })
                ;
        }

        #endregion "File" menu methods

        #region "Help" menu methods

        private void HelpMenu_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuItem)?.Tag is string link && !string.IsNullOrEmpty(link))
            {
                // UseShellExecute lets the shell open the Tag with its default handler, whether it
                // is a web link, a folder or the manual's PDF file.
                Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            }
        }

        #endregion "Help" menu methods

        #endregion "Top menu methods

        #region Toolbar methods

        // There is a glitch after a resize where the toolbar overflow panel becomes visible even if it is empty and disabled
        // We have to handle this behavior manually
        private void ToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            // FindName returns null when the template has no part with that name, so each
            // adjustment is skipped rather than failing.
            var toolBar = (ToolBar)sender;

            if (toolBar.Template.FindName("OverflowGrid", toolBar) is FrameworkElement overflowGrid)
            {
                overflowGrid.Visibility = Visibility.Collapsed;
            }

            if (toolBar.Template.FindName("MainPanelBorder", toolBar) is FrameworkElement mainPanelBorder)
            {
                mainPanelBorder.Margin = new Thickness(0);
            }
        }

        #endregion Toolbar methods
        #endregion "Top menu methods

        #region "TreeView methods"
        public static void SetTitle(string fileOrIncludedConfigName = "", bool? isIncludedConfig = false)
        {
            // Runs on the dispatcher so any thread may call it. The title is "TICS Pro 2 - " plus
            // the profile name, with the custom ID in parentheses when ShowCustomID is set. A null
            // argument reuses the value from the previous call, while the defaults, empty and
            // false, clear the file part.
            Application.Current.Dispatcher.Invoke(() =>
            {
                string s = StateMachine.ActiveProfile?.Name ?? "<no profile>";
                if (ActivityLog.LogOptions.ShowCustomID)
                {
                    s = "TICS Pro 2 (" + ActivityLog.LogOptions.CustomID + ") - " + s;
                }
                else
                {
                    s = "TICS Pro 2 - " + s;
                }

                fileOrIncludedConfigName ??= lastFileOrIncludedConfigName;
                bool isIncConfig = isIncludedConfig ?? lastIsIncludedConfig;

                // For a plain file, the flags choose the whole path, its directory or its name.
                // For a path P in directory D with name N, both flags add " - P", directory only
                // adds " - D", name only adds " - N", and neither adds nothing. FileInfo resolves
                // a relative P against the current directory when computing D.
                if (!isIncConfig &&
                    !string.IsNullOrEmpty(fileOrIncludedConfigName))
                {
                    FileInfo fi = new(fileOrIncludedConfigName);
                    if (dirInTitle && fileInTitle)
                    {
                        s = s + " - " + fileOrIncludedConfigName;
                    }
                    else if (dirInTitle)
                    {
                        s = s + " - " + fi.DirectoryName;
                    }
                    else if (fileInTitle)
                    {
                        s = s + " - " + fi.Name;
                    }
                }
                else if (isIncConfig)
                {
                    // An included configuration shows its name with a Default Configuration suffix
                    // regardless of the two title flags.
                    s = s + " - " + fileOrIncludedConfigName + " (Default Configuration)";
                }

                lastFileOrIncludedConfigName = fileOrIncludedConfigName;
                lastIsIncludedConfig = isIncConfig;

                Instance.Title = s;
            });
        }
        public static void ClearTitle()
        {
            // Shows only the program and profile part. The remembered file name is left unchanged,
            // so a later SetTitle(null, null) brings it back.
            Application.Current.Dispatcher.Invoke(() =>
            {
                string title;
                string s = StateMachine.ActiveProfile?.Name ?? "<no profile>";
                if (ActivityLog.LogOptions.ShowCustomID)
                {
                    title = "TICS Pro 2 (" + ActivityLog.LogOptions.CustomID + ") - " + s;
                }
                else
                {
                    title = "TICS Pro 2 - " + s;
                }
                Instance.Title = title;
            });
        }
        private void NavigationLeftPane_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Selection changes are ignored while the tree is empty or no profile is active.
            if (((TreeView)sender).Items.Count == 0 || StateMachine.ActiveProfile == null)
            {
                return;
            }
            ContentHostDefinition newPage = (ContentHostDefinition)e.NewValue;
            Device d = StateMachine.ActiveProfile.DevicesDictionary[newPage.DeviceName];
            // A device root has no page of its own: it only shows the device description, and it
            // leaves both _lastPage and the visible page untouched.
            if (newPage.ContentHostType == ContentHostType.DeviceRoot)
            {
                helpTab.SelectedIndex = 0;
                pageDescription.Text = d.DeviceInfo.MenuLabel + "\n\nFor API usage, device name: " + d.Name;
                return;
            }

            // Hides the previous page. If it was undocked and the new one is docked, the helper
            // placeholder is hidden. If it was docked, its element is hidden. If both pages are
            // undocked, the helper simply stays visible.
            if (_lastPage is not null)
            {
                // The previous page may have been undocked
                if (_lastPage.IsUndocked && !newPage.IsUndocked) // the previous page was undocked and the new page is docked
                {
                    UndockedHelperPageInstance.Visibility = Visibility.Hidden;
                }
                else if (!_lastPage.IsUndocked) // the previous page may or may-not be the same device as new page
                {
                    var ldev = StateMachine.ActiveProfile.DevicesDictionary[_lastPage.DeviceName];
                    // Reserved names pick the user controls and raw registers pages; every other
                    // page is a FlexPanel looked up by its UniqueID.
                    FrameworkElement lastPageElem = _lastPage.Name switch
                    {
                        "__RAWREGISTERS__" => RawRegisters.Pages[ldev],
                        "__USERCONTROLS__" => UserControls.Pages[ldev],
                        _ => FlexPanel.Pages[ldev][_lastPage.UniqueID],
                    };

                    lastPageElem.Visibility = Visibility.Hidden;
                }
            }

            // Now show the new selected page
            if (newPage.IsUndocked && !(_lastPage?.IsUndocked ?? false))
            {
                // An undocked new page shows the helper placeholder in the pane, unless the
                // previous page already had it showing; a docked new page makes its own element
                // visible below.
                UndockedHelperPageInstance.Visibility = Visibility.Visible;
            }
            else if (!newPage.IsUndocked)
            {
                FrameworkElement newPageElem = newPage.Name switch
                {
                    "__RAWREGISTERS__" => RawRegisters.Pages[d],
                    "__USERCONTROLS__" => UserControls.Pages[d],
                    _ => FlexPanel.Pages[d][newPage.UniqueID],
                };

                newPageElem.Visibility = Visibility.Visible;
            }

            // Tab 0 holds the page description, while tab 1 is used by the hover descriptions.
            helpTab.SelectedIndex = 0;
            pageDescription.Text = newPage.HelpText;
            _lastPage = newPage;
        }
        private void MouseoverControlUpdateDescription_Event(object sender, EventArgs e)
        {
            // Switches to the control description tab on every hover event. The text is filled
            // only if the sender is still under the mouse and its Tag is an IDV2 or a
            // FieldViewModel; otherwise the previous text stays.
            helpTab.SelectedIndex = 1;
            if (sender is FrameworkElement fe && fe.IsMouseOver)
            {
                if (fe.Tag is IDV2 dv)
                {
                    controlDescription.Text = dv.Description;
                }
                else if (fe.Tag is FieldViewModel field)
                {
                    controlDescription.Text = field.Description;
                }
            }
        }
        private void ShowOrHide_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the navigation column between collapsed (0) and 135 wide; any width other
            // than exactly 0 counts as shown.
            if (mainPane.ColumnDefinitions.ElementAt(0).Width == new GridLength(0))
            {
                mainPane.ColumnDefinitions.ElementAt(0).Width = new GridLength(135);
            }
            else
            {
                mainPane.ColumnDefinitions.ElementAt(0).Width = new GridLength(0);
            }
        }
        #endregion "TreeView methods"

        #region "Page" methods
        private void BindPagesToMainPane(Device d, IProgress<string> progress)
        {
            // Creates the device's pages and adds each to column 2 of mainPane, hidden, then lays
            // it out and bakes it. Progress is reported as "Name (n of total)" before each page.
            progress?.Report($"Preparing GUI\r\nLoading {d.DeviceInfo.MenuLabel} ...");
            // Invoking a short sleep at Background priority makes the caller wait until the
            // dispatcher has handled queued work of higher priority, such as the progress text and
            // rendering, so each message can appear before the next page is built.
            Application.Current.Dispatcher.Invoke(() => { Thread.Sleep(20); }, DispatcherPriority.Background);

            // Each page arrives hidden, and NavigationLeftPane_SelectedItemChanged later makes one
            // visible at a time. UpdateLayout runs before Bake so the page has already been
            // measured and arranged.
            void Bind(FrameworkElement fe)
            {
                Grid.SetColumn(fe, 2);
                mainPane.Children.Add(fe);
                fe.Visibility = Visibility.Hidden;
                fe.UpdateLayout();
            }

            Device.CreatePages(d);
            int pageNumber = 1; // Start at one because we account for the fixed pages below this line at index 0
            UserControls uiPage;
            RawRegisters registerPage;
            Dictionary<string, FlexPanel> flexPanelPages;
            // Counts the pages that exist, and the out variables stay null for missing ones so the
            // checks below skip them. With user controls, raw registers and three flex panels the
            // total is 5, and the messages run from 1 of 5 to 5 of 5.
            int numTotalPages = (UserControls.Pages.TryGetValue(d, out uiPage) ? 1 : 0) +
                                (RawRegisters.Pages.TryGetValue(d, out registerPage) ? 1 : 0) +
                                (FlexPanel.Pages.TryGetValue(d, out flexPanelPages) ? flexPanelPages.Count : 0);
            if (uiPage is not null)
            {
                progress?.Report($"User Controls Page ({pageNumber++} of {numTotalPages})\r\nLoading {d.DeviceInfo.MenuLabel} ...");
                Application.Current.Dispatcher.Invoke(() => { Thread.Sleep(20); }, DispatcherPriority.Background);

                Bind(uiPage);
                uiPage.Bake();
            }
            if (registerPage is not null)
            {
                progress?.Report($"Raw Registers Page ({pageNumber++} of {numTotalPages})\r\nLoading {d.DeviceInfo.MenuLabel} ...");
                Application.Current.Dispatcher.Invoke(() => { Thread.Sleep(20); }, DispatcherPriority.Background);
                Bind(registerPage);
                registerPage.Bake();
            }
            if (flexPanelPages is not null)
            {
                foreach (FlexPanel fp in flexPanelPages.Values)
                {
                    progress?.Report($"{fp.Label} ({pageNumber++} of {numTotalPages})\r\nLoading {d.DeviceInfo.MenuLabel} ...");
                    Application.Current.Dispatcher.Invoke(() => { Thread.Sleep(20); }, DispatcherPriority.Background);

                    Bind(fp);
                    fp.Bake();
                }
            }
        }

        public static void LoadProfile(Profile p, IProgress<string> progress)
        {

            // Expands every node at every depth so the whole page tree is open after loading.
            void SetExpanded(ContentHostDefinition[] vms)
            {
                foreach (ContentHostDefinition vm in vms)
                {
                    vm.IsExpanded = true;
                    if (vm.Children.Length > 0)
                    {
                        SetExpanded(vm.Children);
                    }
                }
            }

            // Builds the GUI for each device in profile order: its pages, a root tree node over
            // its page tree, toolbar buttons, included configurations and help links. Help links
            // and the static toolbar arrays end up describing the last device, because each call
            // replaces them.
            var VMs = new ContentHostDefinition[p.DeviceCount];
            for (int i = 0; i < p.DeviceCount; i++)
            {
                var d = p.Devices[i];
                Instance.BindPagesToMainPane(d, progress);
                string helpText = d.DeviceInfo.Label + "\n\nFor API usage, Device Name = " + d.DeviceInfo.MenuLabel;
                VMs[i] = new ContentHostDefinition(d.Name, d.Name, d.DeviceInfo.Label, helpText, d.PageTree, ContentHostType.DeviceRoot);
                AddToolbarButtons(d);
                Instance.PopulateIncludedConfigurationsMenu(d);
                Instance.InitializeHelpMenu(d.DataINI);
            }
            // The tree gets its items only after every device's pages are in mainPane, so any
            // selection made from it can find its page.
            Instance.navigationLeftPane.ItemsSource = VMs;

            SetExpanded(VMs);

            EnableUSBCommsMenu();
        }

        private static void UnbindPagesFromMainPane(Device d)
        {
            // Removing the page from mainPane and disposing it requires each page type to
            // implement IDisposable, because the cast throws otherwise.
            void Unbind(FrameworkElement fe)
            {
                Instance.mainPane.Children.Remove(fe);
                ((IDisposable)fe).Dispose();
            }

            // Undocked top-level pages are docked first, which puts them back in mainPane, and
            // undocked frame windows are closed next. Only then is every page of the device
            // removed and disposed.
            foreach (ContentHostDefinition ch in d.PageTree)
            {
                if (ch.IsUndocked)
                {
                    DockPageTree(d, ch, true);
                }
            }
            foreach (ContentHostDefinition vm in d.Frames.SelectMany(x => x.Value))
            {
                if (vm.IsUndocked)
                {
                    UndockedFlexPanelWindow.Close(vm.UniqueID, d);
                }
            }

            if (UserControls.Pages.TryGetValue(d, out UserControls uiPage))
            {
                Unbind(uiPage);
            }
            if (RawRegisters.Pages.TryGetValue(d, out RawRegisters registerPage))
            {
                Unbind(registerPage);
            }
            if (FlexPanel.Pages.TryGetValue(d, out Dictionary<string, FlexPanel> flexPanelPages))
            {
                foreach (FlexPanel fp in flexPanelPages.Values)
                {
                    Unbind(fp);
                }
            }
        }

        public static void UnloadProfile(Profile p)
        {
            // Clearing ItemsSource and _lastPage first means the next load starts with no previous
            // page to hide. The menus, help links and descriptions are then reset to their
            // no-profile state.
            Instance.navigationLeftPane.ItemsSource = null;
            Instance._lastPage = null;
            foreach (var d in p.Devices)
            {
                UnbindPagesFromMainPane(d);
                RemoveToolbarButtons(d);
            }

            Instance.DestroyIncludedConfigurationsMenu(false);
            Instance.InitializeHelpMenu(null);

            Instance.controlDescription.Text = "";
            Instance.pageDescription.Text = "No profile loaded.";

            DisableUSBCommsMenu();
        }

        public static IProgress<string> SetProfileChangingPage()
        {

            // Builds the loading overlay from a fixed heading and a line bound to a new
            // ProgressViewModel. The returned IProgress is what LoadProfile passes on to
            // BindPagesToMainPane, and its reports land on the context where the view model was
            // created.
            StackPanel page = new() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            TextBlock tb = new() { FontSize = 32, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Text = "Loading New Profile..." };
            page.Children.Add(tb);

            ProgressViewModel vm = new ();
            Binding b = new Binding(nameof(ProgressViewModel.ProgressText))
            {
                Source = vm
            };
            tb = new() { FontSize = 18, Margin = new Thickness(20), TextAlignment = TextAlignment.Center, DataContext = vm};
            tb.SetBinding(TextBlock.TextProperty, b);
            page.Children.Add(tb);

            // The overlay is added as the last child of mainPane, so it draws above the pages that
            // share column 2.
            LoadingPanel.Children.Add(page);
            Instance.mainPane.Children.Add(LoadingPanel);
            Grid.SetColumn(LoadingPanel, 2);

            return vm.progress;
        }

        public static void ClearProfileChangingPage()
        {
            // When the overlay is not present, nothing happens, so a second call or a call after a
            // failed load has no effect. Emptying its children lets the next
            // SetProfileChangingPage start fresh.
            if (Instance.mainPane.Children.Contains(LoadingPanel))
            {
                Instance.mainPane.Children.Remove(LoadingPanel);
                LoadingPanel.Children.Clear();
            }
        }

        public static bool SetSelectedPage(string pageName, bool fromAPI = false)
        {
            // Selects the tree node whose UniqueID equals pageName, and the selection then drives
            // NavigationLeftPane_SelectedItemChanged. Only the first root, the first device, is
            // searched, and the root itself is never compared. Returns false when the tree is not
            // loaded, no profile is active or no node matches, and logs a warning in the last case
            // unless fromAPI is set.
            if (!Instance.navigationLeftPane.IsLoaded || StateMachine.ActiveProfile == null)
            {
                return false;
            }

            if (Instance.navigationLeftPane.ItemContainerGenerator.ContainerFromIndex(0) is TreeViewItem master)
            {
                // Expanding the root and running layout makes WPF generate its child containers,
                // which ContainerFromIndex needs in order to find them.
                master.IsExpanded = true;
                Instance.navigationLeftPane.UpdateLayout();

                TreeViewItem node = SearchTreeForItem(master, pageName);
                if (node != null)
                {
                    node.IsSelected = true;
                    return true;
                }
            }
            if (!fromAPI)
            {
                ActivityLog.LogMessage("Unable to set page to " + pageName + ": name not found. Please check the page name.", LogLevel.Warning);
            }
            return false;
        }

        public static string GetSelectedPage()
        {
            // Returns the selected node's UniqueID, or an empty string when nothing under the
            // first root is selected, the tree is not loaded or no profile is active.
            if (!Instance.navigationLeftPane.IsLoaded || StateMachine.ActiveProfile == null)
            {
                return string.Empty;
            }
            if (Instance.navigationLeftPane.ItemContainerGenerator.ContainerFromIndex(0) is TreeViewItem master)
            {
                TreeViewItem node = SearchTreeForSelectedItem(master);
                if (node is not null)
                {
                    return ((ContentHostDefinition)node.DataContext).UniqueID;
                }
            }
            return string.Empty;
        }

        private static ContentHostDefinition GetSelectedPageAsContentHostDefinition()
        {
            // Same search as GetSelectedPage, but it returns the node itself, which
            // ReadRegister_Click uses for its DeviceName.
            if (!Instance.navigationLeftPane.IsLoaded || StateMachine.ActiveProfile == null)
            {
                return null;
            }
            if (Instance.navigationLeftPane.ItemContainerGenerator.ContainerFromIndex(0) is TreeViewItem master)
            {
                TreeViewItem node = SearchTreeForSelectedItem(master);
                if (node is not null)
                {
                    return (ContentHostDefinition)node.DataContext;
                }
            }
            return null;
        }

        private static TreeViewItem SearchTreeForItem(TreeViewItem node, string pageName)
        {
            // Searches depth-first over generated containers. A parent with children is expanded
            // and laid out so its children get containers, and its earlier expansion state is
            // restored if the page is not beneath it. Parents on the path to a match stay
            // expanded, so the selected node is visible.
            for (int i = 0; i < node.Items.Count; i++)
            {
                TreeViewItem item = node.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                if (item is not null)
                {
                    if (((ContentHostDefinition)item.DataContext).UniqueID == pageName)
                    {
                        return item;
                    }
                    if (item.Items.Count > 0)
                    {
                        bool expandedState = item.IsExpanded;
                        item.IsExpanded = true;
                        Instance.navigationLeftPane.UpdateLayout();

                        TreeViewItem foundNode = SearchTreeForItem(item, pageName);
                        if (foundNode is not null)
                        {
                            return foundNode;
                        }
                        item.IsExpanded = expandedState;
                    }
                }
            }
            return null;
        }

        private static TreeViewItem SearchTreeForSelectedItem(TreeViewItem node)
        {
            // Unlike SearchTreeForItem, nothing is expanded here, so children of a node whose
            // containers were never generated are not visited.
            for (int i = 0; i < node.Items.Count; i++)
            {
                TreeViewItem item = node.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                if (item is not null)
                {
                    if (item.IsSelected)
                    {
                        return item;
                    }
                    if (item.Items.Count > 0)
                    {
                        TreeViewItem foundNode = SearchTreeForSelectedItem(item);
                        if (foundNode is not null)
                        {
                            return foundNode;
                        }
                    }
                }
            }
            return null;
        }
        #endregion "Page" methods

        #region "Status Bar" methods

        public static void UpdateStatusBar(LogMessageViewModel vm, bool immediate = false)
        {
            if (immediate)
            {
                // Send is the highest dispatcher priority, so the update runs ahead of other
                // queued work while the caller waits for it.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() => statusBar.StatusUpdate(vm))); // Use invoke so we can guarantee the message is shown as soon as possible
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => statusBar.StatusUpdate(vm))); // Use BeginInvoke to not block the GUI thread
            }
        }
        public static void UpdateStatusBar(IEnumerable<LogMessageViewModel> messages, bool immediate = false)
        {
            // An empty sequence returns before anything is dispatched.
            if (!messages.Any())
            {
                return;
            }
            if (immediate)
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() => statusBar.StatusUpdate(messages))); // Use invoke so we can guarantee the message is shown as soon as possible
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => statusBar.StatusUpdate(messages))); // Use BeginInvoke to not block the GUI thread
            }
        }

        #endregion "Status Bar" methods

        #region IPC
        #region "Private Methods"
        public static MessageBoxResult ShowMessageBox(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            // Shows the box on the UI thread with the main window as owner, and hands the result
            // back to the calling thread, which blocks until the user answers.
            return Application.Current.Dispatcher.Invoke(() => MessageBox.Show(Instance, messageBoxText, caption, button, icon));
        }
        #endregion "Private Methods"

        #region "Boundary buffer methods defs"
        internal static void DrawBoundaryBox(Device d, ControlMessage p)
        {
            // Highlights one control. The whole page layout grid is dimmed except p.Coords, and
            // visible child panels overlapping that rectangle become fully transparent; a delayed
            // event (1000) undoes both. The control's page is then brought into view, in its own
            // window if the root page is undocked.
            RectangleGeometry boundaryRectangle = new(new Rect(0, 0,
                p.Parent.pageLayoutGrid.ActualWidth,
                p.Parent.pageLayoutGrid.ActualHeight));

            // Exclude subtracts the control's rectangle from the grid's current size, so the
            // control shows through a hole in the dimmed area.
            CombinedGeometry cutoutRectangle = new(
                    GeometryCombineMode.Exclude, boundaryRectangle, new RectangleGeometry(p.Coords));

            GeometryGroup group = new();
            group.Children.Add(cutoutRectangle);

            // Create the path
            Path path = new()
            {
                StrokeThickness = 0,
                Fill = new SolidColorBrush(Color.FromArgb(230, 64, 64, 64)),
                Data = group
            };

            // Overlap is tested against each child panel's rectangle, built from its left and top
            // margins and its width and height; hidden panels are skipped.
            List<FlexPanel> occludingPanels = p.Parent.ChildFlexPanels.Where(x =>
            {
                if (x.Visibility == Visibility.Visible)
                {
                    Rect r = p.Coords;
                    return r.IntersectsWith(new Rect(x.Margin.Left, x.Margin.Top, x.Width, x.Height));
                }
                return false;
            }).ToList();

            // Add the path to our parent panel
            p.Parent.pageLayoutGrid.Children.Add(path);
            foreach (var panel in occludingPanels)
            {
                panel.Opacity = 0;
            }
            // The delayed action captures this path and this panel list, so it restores exactly
            // what was changed here.
            DelayedEvent.DelayedEventManager.DelayEvent(() =>
            {
                p.Parent.pageLayoutGrid.Children.Remove(path);
                foreach (var panel in occludingPanels)
                {
                    panel.Opacity = 1;
                }
            }, 1000);

            // Navigate to our page
            var rootPanel = p.Parent;
            // Climbs to the outermost FlexPanel, because dock state and the page UniqueID belong
            // to the top-level page.
            while (rootPanel.ParentPanel is not null) { rootPanel = rootPanel.ParentPanel; }
            if (rootPanel.PageData.IsUndocked)
            {
                UndockedFlexPanelWindow.Activate(rootPanel.PageData.UniqueID, d);
            }
            else
            {
                SetSelectedPage(rootPanel.PageData.UniqueID);
            }
            p.ControlInstance.BringIntoView(); // If this panel is under a scroll viewer
        }

        /// <summary>
        /// Searches depth-first with parents before children, and returns the first node whose
        /// UniqueID matches, or null if none does.
        /// </summary>
        internal static ContentHostDefinition FindMatchingViewModel(string PageIdentifier, ContentHostDefinition[] vms)
        {
            foreach (var vm in vms)
            {
                if (vm.UniqueID == PageIdentifier)
                {
                    return vm;
                }
                else if (vm.Children.Length > 0)
                {
                    var result = FindMatchingViewModel(PageIdentifier, vm.Children);
                    if (result is not null)
                    {
                        return result;
                    }
                }
            }
            return null;
        }
        #endregion "Boundary buffer methods defs"
        #endregion "IPC"

        #region Intra-Page Dock/Undock
        private void DockUndockIcon_Click(object sender, RoutedEventArgs e)
        {
            if (StateMachine.ActiveProfile is null) { throw new InvalidOperationException("Can't click a dock/undock icon when there's no active profile - how did we get here?"); }
            // sender is either a ContentHostDefinition, when called from TreeViewItem_KeyDown, or
            // a Button that carries one in its Tag. The action is chosen from that page's
            // IsUndocked state.
            var nav = sender as ContentHostDefinition ?? (ContentHostDefinition)((Button)sender).Tag;

            var d = StateMachine.ActiveProfile.DevicesDictionary[nav.DeviceName];
            if (nav.IsUndocked)
            {
                InternalAPI.Dock(d, nav.UniqueID);
            }
            else
            {
                InternalAPI.Undock(d, nav.UniqueID);
            }
        }
        internal static void UndockPageTree(Device d, ContentHostDefinition theVM, bool isPageTree)
        {
            // isPageTree marks a top-level page that lives in mainPane: it is removed from there,
            // and if it is the page on screen the helper placeholder takes its place. The page is
            // made visible, since it may have been hidden in mainPane, before a new window hosts
            // it.
            var page = FlexPanel.Pages[d][theVM.UniqueID];
            if (isPageTree)
            {
                Instance.mainPane.Children.Remove(page);

                // Was this the page we had open? Show the tool box if so...
                if (theVM == Instance._lastPage)
                {
                    UndockedHelperPageInstance.Visibility = Visibility.Visible;
                }
            }
            theVM.IsUndocked = true;
            page.Visibility = Visibility.Visible;
            var undockedPageInstance = new UndockedFlexPanelWindow(theVM, page, d);
            undockedPageInstance.Show();
        }
        internal static void DockPageTree(Device d, ContentHostDefinition theVM, bool isPageTree)
        {
            // Closes the page's window first. A top-level page then returns to mainPane, visible
            // if it is the current page (the helper is hidden instead) and hidden otherwise.
            // IsUndocked is cleared at the end for both kinds of page.
            UndockedFlexPanelWindow.Close(theVM.UniqueID, d);
            if (isPageTree)
            {
                var page = FlexPanel.Pages[d][theVM.UniqueID];
                if (theVM == Instance._lastPage)
                {
                    // Undocked page was selected, hide the helper pane
                    UndockedHelperPageInstance.Visibility = Visibility.Hidden;
                }
                else // Some other page was selected, hide this page
                {
                    page.Visibility = Visibility.Hidden;
                }
                Instance.mainPane.Children.Add(page);
            }
            theVM.IsUndocked = false;
        }

        #endregion Intra-Page Dock/Undock

        #region gRPC
        private void gRPCAutomation_Click(object sender, RoutedEventArgs e)
        {
            // Keeps a single server dialog: an existing Instance is brought forward, and otherwise
            // a new non-modal dialog owned by this window is shown.
            if (APIServerDialog.Instance is not null)
            {
                APIServerDialog.Instance.Activate();
            }
            else
            {
                (new APIServerDialog() { Owner = this }).Show();
            }
        }

        private void tp_mpCancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Only sets a flag, which running work notices at its next WaitSynchronously or
            // WaitAsynchronously check.
            bCancelRequested = true;
        }

        public static void ShowCancelButton()
        {
            Instance.tp_mpCancelButton.Visibility = Visibility.Visible;
        }
        public static void HideCancelButton()
        {
            Instance.tp_mpCancelButton.Visibility = Visibility.Collapsed;
        }

        #endregion gRPC

        #region IPC
        public static void LockGUI()
        {
            // Disables the tree, the top menu, the toolbar and every FlexPanel of every device. It
            // touches controls directly, so it must run on the UI thread, and UnlockGUI reverses
            // exactly these changes.
            Instance.navigationLeftPane.IsEnabled = false;
            Instance.tp_TopMenu.IsEnabled = false;
            Instance.toolBarTray.IsEnabled = false;
            

            foreach (var fp in FlexPanel.Pages.Values)
            {
                foreach (FlexPanel flexPanel in fp.Values)
                {
                    flexPanel.IsEnabled = false;
                }
            }
        }

        public static void UnlockGUI()
        {
            Instance.navigationLeftPane.IsEnabled = true;
            Instance.tp_TopMenu.IsEnabled = true;
            Instance.toolBarTray.IsEnabled = true;


            foreach (var fp in FlexPanel.Pages.Values)
            {
                foreach (FlexPanel flexPanel in fp.Values)
                {
                    flexPanel.IsEnabled = true;
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA2201:DoNotRaiseReservedExceptionTypesRule", Justification = "We're just passing this through for IPC users to" +
                                                                                                             " handle. Can't comply just for IPC and not local UI usage.")]
        public static void WaitSynchronously(int durationInMS)
        {
            // Blocks the calling thread for the full duration and checks for cancellation only
            // once afterwards. A pending request is cleared and surfaces as
            // OperationCanceledException.
            Thread.Sleep(durationInMS);
            if (Instance.bCancelRequested)
            {
                Instance.bCancelRequested = false;
                throw new OperationCanceledException();
            }
        }

        [SuppressMessage("Microsoft.Design", "CA2201:DoNotRaiseReservedExceptionTypesRule", Justification = "We're just passing this through for IPC users to" +
                                                                                                             " handle. Can't comply just for IPC and not local UI usage.")]
        public static async Task WaitAsynchronously(int durationInMS, int resolutionInMS)
        {
            // Waits in steps of at most resolutionInMS and checks for cancellation after each
            // step, while the stopwatch bounds the total. For 250 and 100 the steps are 100, 100
            // and 50. Once remainder reaches 0, any further steps are Delay(0) until the stopwatch
            // passes the duration, and a duration of 0 or less returns at once.
            int waitTime = Math.Min(durationInMS, resolutionInMS);
            int remainder = durationInMS;

            // Maintain resolution based on accumulation of the entire duration (i.e. still maintain the overall wait time requested, divide rest of time as appropriate)
            Stopwatch timer = Stopwatch.StartNew();
            while (timer.ElapsedMilliseconds < durationInMS)
            {
                await Task.Delay(waitTime);

                if (Instance.bCancelRequested)
                {
                    Instance.bCancelRequested = false;
                    throw new OperationCanceledException();
                }

                remainder -= waitTime;
                waitTime = Math.Min(remainder, resolutionInMS);
            }
        }

        #endregion IPC

        private void LoggingOptions_Click(object sender, RoutedEventArgs e)
        {
            LogOptions logOptions = new()
            {
                Owner = this
            };
            logOptions.ShowDialog();
        }

        private static void OnLogOptionsChanged(object sender, LogOptionsChangedEventArgs e)
        {
            // The title shows the custom ID only when both UseCustomID and ShowCustomID hold, and
            // missing old options count as no ID. The title is rebuilt only when the shown ID
            // changes; for example, turning ShowCustomID on with ID X changes "" to "X".
            string oldCustomID = (e.OldOptions?.UseCustomID ?? false) ? (e.OldOptions.ShowCustomID ? e.OldOptions.CustomID : "") : "";
            string newCustomID = (e.NewOptions.UseCustomID) ? (e.NewOptions.ShowCustomID ? e.NewOptions.CustomID : "") : "";
            if(oldCustomID != newCustomID)
            {
                SetTitle(null, null);
            }
        }

        private void TreeViewItem_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter on an unlocked tree item toggles its docking, while locked items ignore the
            // key.
            if (e.Key == Key.Enter && ((TreeViewItem)sender).DataContext is ContentHostDefinition navInfo && !navInfo.IsLocked)
            {
                DockUndockIcon_Click(navInfo, e);
            }
        }

        internal static void FocusUndockedWindow()
        {
            // Brings forward the window of the last shown page; nothing happens without a profile
            // or a shown page.
            if (StateMachine.ActiveProfile is null || Instance._lastPage is null) { return; }

            var d = StateMachine.ActiveProfile.DevicesDictionary[Instance._lastPage.DeviceName];
            UndockedFlexPanelWindow.Activate(Instance._lastPage.UniqueID, d);
        }

        private static void UpdateToolbarButtonSeparatorVisibility()
        {
            // Find the last visible button
            int lastKnownVisibleButtonIndex = -1;
            // Separator i, placed after button i, is shown only when button i is visible and some
            // later button is visible. For visibility T, F, T, F the last visible index is 2, so
            // separator 0 shows, separator 1 hides because button 1 is hidden, and separator 2
            // hides because no visible button follows it, giving B0 | B2.
            bool[] visibleButtons = toolbarButtons.Select(x => x.Visibility == Visibility.Visible).ToArray();
            for (int i = toolbarButtons.Length - 1; i >= 0; i--)
            {
                if (visibleButtons[i])
                {
                    lastKnownVisibleButtonIndex = i; break;
                }
            }

            // Toggle the Separators but only if they are between visible buttons
            for (int i = buttonSeparators.Length - 1; i >= 0; i--)
            {
                if (i < lastKnownVisibleButtonIndex && visibleButtons[i])
                {
                    buttonSeparators[i].Visibility = Visibility.Visible;
                }
                else
                {
                    buttonSeparators[i].Visibility = Visibility.Collapsed;
                }
            }
        }

        private static void OnToolbarButtonVisibilityChanged(object sender, ToolbarEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() => // We're doing this blocking because we need the GUI to synch with the SM
            {
                var theButton = sender as ToolbarButtonViewModel;
                // The Button is found by comparing its Tag with the sender by reference.
                // Visibility is copied from the event, and background and tooltip from the view
                // model, before the separators are recomputed.
                Button toolbarButton = Instance.toolBar.Items.OfType<Button>().FirstOrDefault(x => x.Tag == theButton);

                toolbarButton.Visibility = e.Visibility;
                toolbarButton.Background = theButton?.Background;
                toolbarButton.ToolTip = theButton?.ToolTip;
                UpdateToolbarButtonSeparatorVisibility();
            });
        }

        internal static void DisableUSBCommsMenu()
        {
            Instance.CommunicationInterface.IsEnabled = false;
        }

        internal static void EnableUSBCommsMenu()
        {
            Instance.CommunicationInterface.IsEnabled = true;
        }

        #region Toolbars

        private static void AddToolbarButtons(Device d)
        {
            // Appends the device's buttons to the toolbar interleaved with separators, as B0 S0 B1
            // S1 B2 for three buttons, so there is one separator fewer than there are buttons.
            // Each call replaces the static arrays, and with no buttons the tray is collapsed and
            // the arrays emptied.
            int NumButtons = d.ToolbarButtons.Count;
            if (NumButtons == 0)
            {
                Instance.toolBarTray.Visibility = Visibility.Collapsed;
                toolbarButtons = Array.Empty<Button>();
                buttonSeparators = Array.Empty<Separator>();
                return;
            }
            toolbarButtons = new Button[NumButtons];
            buttonSeparators = new Separator[NumButtons - 1];

            for (int i = 0; i < NumButtons; ++i)
            {
                ToolbarButtonViewModel tbvm = d.ToolbarButtons[i];

                Button b = new()
                {
                    Content = tbvm.Label,
                    Visibility = tbvm.Visibility,
                    Background = tbvm.Background,
                    ToolTip = tbvm.ToolTip,
                    Tag = tbvm,
                };
                toolbarButtons[i] = b;
                // Clicks go straight to the view model's handler, and RemoveToolbarButtons finds
                // that handler again through the button's Tag to detach it.
                b.Click += tbvm.ToolbarButton_Click;
                Instance.toolBar.Items.Add(b);

                if (i < NumButtons - 1)
                {
                    Separator s = new();

                    buttonSeparators[i] = s;
                    Instance.toolBar.Items.Add(s);
                }

                // Listen for changes for the button visibility
                tbvm.PropertyChanged += OnToolbarButtonVisibilityChanged;
            }

            UpdateToolbarButtonSeparatorVisibility();
            Instance.toolBarTray.Visibility = Visibility.Visible;
        }

        private static void RemoveToolbarButtons(Device d)
        {
            // Detaches handlers from this device's view models and from every toolbar button, then
            // clears all items, including those added for other devices.
            foreach (var button in d.ToolbarButtons)
            {
                button.PropertyChanged -= OnToolbarButtonVisibilityChanged;
            }

            foreach (var obj in Instance.toolBar.Items)
            {
                if (obj is Button button && button.Tag is ToolbarButtonViewModel tbvm)
                {
                    button.Click -= tbvm.ToolbarButton_Click;
                }
            }
            Instance.toolBar.Items.Clear();
        }

        #endregion Toolbars

        public sealed class ProgressViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Progress&lt;string&gt; posts each report to the synchronization context captured
            /// when the view model is constructed, so ProgressText and its binding update on that
            /// thread. The setter raises PropertyChanged only when the text actually changes.
            /// </summary>
            public readonly IProgress<string> progress;

            public event PropertyChangedEventHandler PropertyChanged;

            private string _progress = "";

            public string ProgressText
            {
                get => _progress;
                set
                {
                    if (value != _progress)
                    {
                        _progress = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressText)));
                    }
                }
            }

            public ProgressViewModel()
            {
                progress = new Progress<string>(text => ProgressText = text);
            }
        }
    }
}
