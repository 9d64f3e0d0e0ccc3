/*
 * Builds WPF pages of positioned controls from page and control definitions, ties each control to
 * a device variable through its Tag, and turns user edits into variable updates followed by script
 * and UI refresh passes. CreateFlexPanelsForDevice fills the static Pages and ControlLookup maps
 * for a device and builds panels recursively. Each Add* helper registers its element in three
 * places: the panel's own maps, the variable's UIControls list and ControlLookup. Most change
 * handlers take StateMachine.UILock, run the variable update on the thread pool, then await
 * PythonUpdateUI back on the UI thread. A per-control counter in _inProgressUpdates lets value
 * changes made by code skip the next change event, and Reset must run before a device's panels are
 * built again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Pages.DelayedEvent;
using ScottPlot.WPF;
using WPFCheckBox = System.Windows.Controls.CheckBox;

namespace Pages
{
    /// <summary>
    /// Interaction logic for FlexPanel.xaml
    /// </summary>
    public partial class FlexPanel : UserControl, IDisposable
    {
        /// <summary>
        /// Marks one upcoming change event of this control as coming from code. The matching
        /// handler sees a positive count, decrements it and returns without writing back to the
        /// variable. Nothing is counted while a profile loads or before the app is loaded, because
        /// the handlers ignore events then anyway. The control must have been registered in
        /// _inProgressUpdates by its Add* helper: check box, combo box, list box, radio box or
        /// radio button host. Any other instance makes the indexer throw KeyNotFoundException.
        /// </summary>
        internal static void SetInProgressControls(ControlMessage ctrl)
        {
            if (!StateMachine.ProfileLoading && App.IsLoaded)
                _inProgressUpdates[ctrl.ControlInstance]++;
        }
        /// <summary>
        /// Checks only the exact path. Unlike TryGetControl, it does not retry with the device name
        /// prefixed, and it returns false when the device has no panels built yet.
        /// </summary>
        public static bool HasControl(string ctrlPath, Device d)
        {
            if (!ControlLookup.TryGetValue(d, out var ctrlDict))
                return false;
            return ctrlDict.ContainsKey(ctrlPath);
        }
        /// <summary>
        /// Resolves a control path in two steps: first the path as given, then, unless it already
        /// starts with the device name, the device name plus a dot in front of it. Example: device
        /// Dev and path Page.Ctrl try Page.Ctrl, then Dev.Page.Ctrl. When the device has no lookup
        /// map, the result is false with a null stub.
        /// </summary>
        public static bool TryGetControl(
            string ctrlPath,
            Device device,
            [NotNullWhen(true)] out ElementLookupStub? stub)
        {
            if (!ControlLookup.TryGetValue(device, out var ctrlDict))
            {
                stub = default;
                return false;
            }
            if (ctrlDict.TryGetValue(ctrlPath, out stub))
                return true;
            if (!ctrlPath.StartsWith(device.Name) && ctrlDict.TryGetValue(device.Name + "." + ctrlPath, out stub))
                return true;
            stub = default;
            return false;
        }
        /// <summary>
        /// Applies Do to every element of this panel whose Tag holds a variable, then recurses
        /// depth-first into the nested panels in creation order. Graphs carry no Tag and are
        /// skipped. Do receives the whole variable, so it acts on all of that variable's controls,
        /// including those on other panels.
        /// </summary>
        public static void WalkFlexPanel(FlexPanel fp, Action<IDV2> Do)
        {
            foreach (var ctrl in fp._elements.Values)
                if (ctrl.Tag is IDV2 dv)
                    Do(dv);
            foreach (var panel in fp.ChildFlexPanels)
                WalkFlexPanel(panel, Do);
        }
        /// <summary>
        /// Paints every control bound to the variable with the dimmed background resource from the
        /// owning panel's resources. Control types with no case here, such as Graph and StaticText,
        /// are left untouched. A mismatch between the recorded ControlType and the actual instance
        /// throws, with a message that includes the control's TYPE entry.
        /// </summary>
        public static void Dim(IDV2 variable)
        {
            // Local factory that gives each case below the same descriptive exception when its
            // as-cast yields null.
            NullReferenceException NewNullReferenceException(ControlMessage uic) => new NullReferenceException(uic.ControlType + " indicated by " + uic.ControlINIData.GetError("TYPE") + ", but actual control type is " + uic.ControlInstance.GetType());
            foreach (ControlMessage uic in variable.UIControls)
            {
                Brush background;
                RadioButton[]? radioBtnArr;
                switch (uic.ControlType)
                {
                    case ControlType.Button:
                        (uic.ControlInstance as Button ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Dimmed.Background"];
                        break;
                    case ControlType.CheckBox:
                        (uic.ControlInstance as WPFCheckBox ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Dimmed.Background"];
                        break;
                    // A RadioBox is built as a ComboBox (see AddRadioBox), so both types share
                    // this case and use a gradient brush resource rather than a solid one.
                    case ControlType.ComboBox:
                    case ControlType.RadioBox:
                        (uic.ControlInstance as ComboBox ?? throw NewNullReferenceException(uic)).Background = (LinearGradientBrush)uic.Parent.Resources["ComboBox.Dimmed.Background"];
                        break;
                    // Only the Counter's inner TextBox is painted, not the Counter itself.
                    case ControlType.Counter:
                        (uic.ControlInstance as Counter ?? throw NewNullReferenceException(uic)).TextBox.Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Dimmed.Background"];
                        break;
                    case ControlType.FlexPanel:
                        // A nested panel recurses with Dim itself, so every bound control inside
                        // it, and inside its own nested panels, is dimmed too.
                        WalkFlexPanel(uic.ControlInstance as FlexPanel ?? throw NewNullReferenceException(uic), Dim);
                        break;
                    case ControlType.ListBox:
                        (uic.ControlInstance as ListBox ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Dimmed.Background"];
                        break;
                    case ControlType.RadioButton:
                        background = (SolidColorBrush)uic.Parent.Resources["UIControl.Dimmed.Background"];
                        // Radio buttons sit either in a StackPanel or in a GroupBox whose Content
                        // is that StackPanel (see AddRadioButton), and each child button is
                        // painted one by one. Every child must be a RadioButton, or Cast throws.
                        radioBtnArr = ((uic.ControlInstance is GroupBox gb ? gb.Content : uic.ControlInstance) as StackPanel ?? throw new NullReferenceException(uic.ControlType + " indicated by " + uic.ControlINIData.GetError("TYPE") + ", which implies GroupBox or StackPanel content host; but actual control type is " + uic.ControlInstance.GetType() + ".")).Children.Cast<RadioButton>().ToArray();
                        foreach (RadioButton rb in radioBtnArr)
                            rb.Background = background;
                        break;
                    case ControlType.Table:
                        (uic.ControlInstance as Table ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Dimmed.Background"];
                        break;
                    case ControlType.TextBox:
                        (uic.ControlInstance as TextBox ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Dimmed.Background"];
                        break;
                }
            }
        }
        /// <summary>
        /// Uses the same traversal and type cases as Dim, with the error background resources.
        /// </summary>
        public static void Error(IDV2 variable)
        {
            NullReferenceException NewNullReferenceException(ControlMessage uic) => new NullReferenceException(uic.ControlType + " indicated by " + uic.ControlINIData.GetError("TYPE") + ", but actual control type is " + uic.ControlInstance.GetType());
            foreach (ControlMessage uic in variable.UIControls)
            {
                Brush background;
                RadioButton[]? radioBtnArr;
                switch (uic.ControlType)
                {
                    case ControlType.Button:
                        (uic.ControlInstance as Button ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Error.Background"];
                        break;
                    case ControlType.CheckBox:
                        (uic.ControlInstance as WPFCheckBox ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Error.Background"];
                        break;
                    case ControlType.ComboBox:
                    case ControlType.RadioBox:
                        (uic.ControlInstance as ComboBox ?? throw NewNullReferenceException(uic)).Background = (LinearGradientBrush)uic.Parent.Resources["ComboBox.Error.Background"];
                        break;
                    case ControlType.Counter:
                        (uic.ControlInstance as Counter ?? throw NewNullReferenceException(uic)).TextBox.Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Error.Background"];
                        break;
                    case ControlType.FlexPanel:
                        // Passes Error itself, so nested panels take the error look as well.
                        WalkFlexPanel(uic.ControlInstance as FlexPanel ?? throw NewNullReferenceException(uic), Error);
                        break;
                    case ControlType.ListBox:
                        (uic.ControlInstance as ListBox ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Error.Background"];
                        break;
                    case ControlType.RadioButton:
                        background = (SolidColorBrush)uic.Parent.Resources["UIControl.Error.Background"];
                        radioBtnArr = ((uic.ControlInstance is GroupBox gb ? gb.Content : uic.ControlInstance) as StackPanel ?? throw new NullReferenceException(uic.ControlType + " indicated by " + uic.ControlINIData.GetError("TYPE") + ", which implies GroupBox or StackPanel content host; but actual control type is " + uic.ControlInstance.GetType() + ".")).Children.Cast<RadioButton>().ToArray();
                        foreach (RadioButton rb in radioBtnArr)
                            rb.Background = background;
                        break;
                    case ControlType.Table:
                        (uic.ControlInstance as Table ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Error.Background"];
                        break;
                    case ControlType.TextBox:
                        (uic.ControlInstance as TextBox ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Error.Background"];
                        break;
                }
            }
        }
        /// <summary>
        /// Uses the same traversal and type cases as Dim, with the warning background resources.
        /// </summary>
        public static void Warning(IDV2 variable)
        {
            NullReferenceException NewNullReferenceException(ControlMessage uic) => new NullReferenceException(uic.ControlType + " indicated by " + uic.ControlINIData.GetError("TYPE") + ", but actual control type is " + uic.ControlInstance.GetType());
            foreach (ControlMessage uic in variable.UIControls)
            {
                Brush background;
                RadioButton[]? radioBtnArr;
                switch (uic.ControlType)
                {
                    case ControlType.Button:
                        (uic.ControlInstance as Button ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Warn.Background"];
                        break;
                    case ControlType.CheckBox:
                        (uic.ControlInstance as WPFCheckBox ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Warn.Background"];
                        break;
                    case ControlType.ComboBox:
                    case ControlType.RadioBox:
                        (uic.ControlInstance as ComboBox ?? throw NewNullReferenceException(uic)).Background = (LinearGradientBrush)uic.Parent.Resources["ComboBox.Warn.Background"];
                        break;
                    case ControlType.Counter:
                        (uic.ControlInstance as Counter ?? throw NewNullReferenceException(uic)).TextBox.Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Warn.Background"];
                        break;
                    case ControlType.FlexPanel:
                        // Passes Warning itself, so the recursion keeps the warning look
                        // throughout nested panels.
                        WalkFlexPanel(uic.ControlInstance as FlexPanel ?? throw NewNullReferenceException(uic), Warning);
                        break;
                    case ControlType.ListBox:
                        (uic.ControlInstance as ListBox ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Warn.Background"];
                        break;
                    case ControlType.RadioButton:
                        background = (SolidColorBrush)uic.Parent.Resources["UIControl.Warn.Background"];
                        radioBtnArr = ((uic.ControlInstance is GroupBox gb ? gb.Content : uic.ControlInstance) as StackPanel ?? throw new NullReferenceException(uic.ControlType + " indicated by " + uic.ControlINIData.GetError("TYPE") + ", which implies GroupBox or StackPanel content host; but actual control type is " + uic.ControlInstance.GetType() + ".")).Children.Cast<RadioButton>().ToArray();
                        foreach (RadioButton rb in radioBtnArr)
                            rb.Background = background;
                        break;
                    case ControlType.Table:
                        (uic.ControlInstance as Table ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Warn.Background"];
                        break;
                    case ControlType.TextBox:
                        (uic.ControlInstance as TextBox ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Warn.Background"];
                        break;
                }
            }
        }
        /// <summary>
        /// Restores the static backgrounds after Dim, Error or Warning. Buttons take their own
        /// Button.Static.Background resource, while the other solid-brush controls share the
        /// UIControl one.
        /// </summary>
        public static void Normal(IDV2 variable)
        {
            NullReferenceException NewNullReferenceException(ControlMessage uic) => new NullReferenceException(uic.ControlType + " indicated by " + uic.ControlINIData.GetError("TYPE") + ", but actual control type is " + uic.ControlInstance.GetType());
            foreach (ControlMessage uic in variable.UIControls)
            {
                Brush background;
                RadioButton[]? radioBtnArr;
                switch (uic.ControlType)
                {
                    case ControlType.Button:
                        (uic.ControlInstance as Button ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["Button.Static.Background"];
                        break;
                    case ControlType.CheckBox:
                        (uic.ControlInstance as WPFCheckBox ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Static.Background"];
                        break;
                    case ControlType.ComboBox:
                    case ControlType.RadioBox:
                        (uic.ControlInstance as ComboBox ?? throw NewNullReferenceException(uic)).Background = (LinearGradientBrush)uic.Parent.Resources["ComboBox.Static.Background"];
                        break;
                    case ControlType.Counter:
                        (uic.ControlInstance as Counter ?? throw NewNullReferenceException(uic)).TextBox.Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Static.Background"];
                        break;
                    case ControlType.FlexPanel:
                        // Passes Normal itself, so nested panels are restored together with their
                        // parent.
                        WalkFlexPanel(uic.ControlInstance as FlexPanel ?? throw NewNullReferenceException(uic), Normal);
                        break;
                    case ControlType.ListBox:
                        (uic.ControlInstance as ListBox ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Static.Background"];
                        break;
                    case ControlType.RadioButton:
                        background = (SolidColorBrush)uic.Parent.Resources["UIControl.Static.Background"];
                        radioBtnArr = ((uic.ControlInstance is GroupBox gb ? gb.Content : uic.ControlInstance) as StackPanel ?? throw new NullReferenceException(uic.ControlType + " indicated by " + uic.ControlINIData.GetError("TYPE") + ", which implies GroupBox or StackPanel content host; but actual control type is " + uic.ControlInstance.GetType() + ".")).Children.Cast<RadioButton>().ToArray();
                        foreach (RadioButton rb in radioBtnArr)
                            rb.Background = background;
                        break;
                    case ControlType.Table:
                        (uic.ControlInstance as Table ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Static.Background"];
                        break;
                    case ControlType.TextBox:
                        (uic.ControlInstance as TextBox ?? throw NewNullReferenceException(uic)).Background = (SolidColorBrush)uic.Parent.Resources["UIControl.Static.Background"];
                        break;
                }
            }
        }
        /// <summary>
        /// Disposes the given device's panels, then empties every static registry. Only this
        /// device's panels are disposed, but the outer maps and the brush, text box and in-progress
        /// caches are cleared for all devices. Emptying Pages and ControlLookup lets
        /// CreateFlexPanelsForDevice call Add for the device again; otherwise Add would throw on
        /// the duplicate key.
        /// </summary>
        internal static void Reset(Device device)
        {
            if (ControlLookup.TryGetValue(device, out var ctrlLookupDict))
            {
                // Nested panels are registered only in ControlLookup, not in Pages, so they are
                // disposed here. Top-level pages are disposed from Pages below.
                foreach (var stub in ctrlLookupDict.Values.Where(x => x.Type == ControlType.FlexPanel))
                    (stub.Ctrl as FlexPanel)?.Dispose();
                ctrlLookupDict.Clear();
            }
            ControlLookup.Clear();
            if (Pages.TryGetValue(device, out var pageDict))
            {
                foreach (var panel in pageDict.Values)
                    panel.Dispose();
                pageDict.Clear();
            }
            Pages.Clear();
            // Brushes are cached per image path, so clearing the cache makes the next build load
            // the images again.
            BackgroundBrushCache.Clear();
            _tbState.Clear();
            _inProgressUpdates.Clear();
        }
        /// <summary>
        /// Backgrounds go on the inner layout grid, not on the UserControl itself.
        /// </summary>
        public void SetBackground(ImageBrush backgroundImage) => pageLayoutGrid.Background = backgroundImage;
        public void SetBackground(Color backgroundColor) => pageLayoutGrid.Background = new SolidColorBrush(backgroundColor);
        public string Label => PageData.Label;
        /// <summary>
        /// Dot-separated path that prefixes the full name of every control on this panel; the
        /// constructor shows how it is formed.
        /// </summary>
        public string CtrlPath { get; private set; }
        public ContentHostDefinition PageData { get; private set; }
        /// <summary>
        /// Set only for nested panels; top-level pages keep null.
        /// </summary>
        public FlexPanel? ParentPanel { get; private set; } = null;
        /// <summary>
        /// Keys are full control names (CtrlPath, a dot, then the section). A repeated section
        /// replaces the earlier entry here, while the earlier element stays in the grid.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> _elements = [ ];
        /// <summary>
        /// Uses the same keys as _elements and holds the ControlType each element was created as.
        /// </summary>
        private readonly Dictionary<string, ControlType> _elementTypes = [ ];
        /// <summary>
        /// Nested panels in creation order; WalkFlexPanel recurses through them.
        /// </summary>
        private readonly List<FlexPanel> childFlexPanels = [ ];
        internal List<FlexPanel> ChildFlexPanels => childFlexPanels;
        /// <summary>
        /// Forces a layout pass outside the normal render cycle: it measures with unlimited space,
        /// then arranges to the width of column 2 of the parent Grid and to that Grid's full
        /// height. The panel must already be a child of a Grid with at least three columns, or the
        /// cast or the column index throws. ActualWidth and ActualHeight are zero until the parent
        /// Grid has itself been laid out.
        /// </summary>
        internal void Bake()
        {
            this.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var parent = (Grid)this.Parent;
            var width = parent.ColumnDefinitions[2].ActualWidth;
            var height = parent.ActualHeight;
            this.Arrange(new Rect(new Size(width, height)));
        }
        /// <summary>
        /// Height comes first and width second. A negative value throws before either size is
        /// changed, and both sizes apply to the inner layout grid.
        /// </summary>
        public void SetSize(double h, double w)
        {
            if (h < 0)
                throw new ArgumentOutOfRangeException(nameof(h), h, "Must be greater than or equal to 0.0.");
            if (w < 0)
                throw new ArgumentOutOfRangeException(nameof(w), w, "Must be greater than or equal to 0.0.");
            this.pageLayoutGrid.Height = h;
            this.pageLayoutGrid.Width = w;
        }
        /// <summary>
        /// Names the panel, picks its background and sizes the layout grid from the definition.
        /// CtrlPath is the definition's UniqueID, with the nested panel name appended after a dot
        /// when one is given: UniqueID P1 with name Sub gives P1.Sub.
        /// </summary>
        public FlexPanel(ContentHostDefinition pageData, string? flexPanelName = null)
        {
            // InitializeComponent must run first because it creates pageLayoutGrid, which the
            // background and size calls below write to.
            this.InitializeComponent();

            PageData = pageData;
            CtrlPath = flexPanelName is null
                ? pageData.UniqueID
                : pageData.UniqueID + "." + flexPanelName;

            // A null FileData counts as having no image, so the panel falls back to the background
            // color.
            if (pageData.FileData?.PNGFileExists ?? false)
            {
                // One ImageBrush per image path is shared by all panels. Freezing makes it
                // immutable, so a single instance can be used by every panel and thread.
                if (!BackgroundBrushCache.TryGetValue(pageData.FileData.PNGFilePath, out var brush))
                {
                    brush = new ImageBrush(pageData.FileData.BackgroundImage);
                    brush.Freeze();
                    BackgroundBrushCache[pageData.FileData.PNGFilePath] = brush;
                }
                this.SetBackground(brush);
            }
            else
                this.SetBackground(pageData.BackgroundColor);

            this.SetSize(pageData.H, pageData.W);
        }
        /// <summary>
        /// Builds every top-level page of the device's PageTree from index startPtr on, plus all
        /// their descendants, and registers each one in Pages under the definition's UniqueID. The
        /// Add calls throw if the device already has entries, so Reset is needed before a rebuild.
        /// Nested panels that controls refer to are built inside their parent page and can be
        /// reached only through ControlLookup.
        /// </summary>
        public static void CreateFlexPanelsForDevice(
            Device device,
            int startPtr)
        {
            // These per-device maps must exist before any control is built, because every Add*
            // helper writes into ControlLookup[device].
            Pages.Add(device, []);
            ControlLookup.Add(device, []);

            // The profile name is used only when the active profile holds more than one device; it
            // switches the titles to the longer format with the device label in parentheses.
            string? profileName = StateMachine.ActiveProfile is not null
                    && StateMachine.ActiveProfile.DeviceCount > 1
                ? StateMachine.ActiveProfile.Name
                : null;

            // Skip applies only to the top level; the recursion still visits every child of the
            // remaining entries.
            CreatePanels(device.PageTree.Skip(startPtr));

            void CreatePanels(IEnumerable<ContentHostDefinition> pageDefinitions)
            {
                foreach (ContentHostDefinition pageDef in pageDefinitions)
                {
                    // A UniqueID that is already present is not built again, but its children are
                    // still walked, so a definition reached twice yields a single panel.
                    if (!Pages[device].ContainsKey(pageDef.UniqueID))
                    {
                        FlexPanel panel = FlexPanelFromDefinition(pageDef);
                        if (profileName is null)
                            panel.TPTitle = "TICS Pro 2 - " + device.DeviceInfo.MenuLabel + " - " + pageDef.Label;
                        else
                            panel.TPTitle = $"TICS Pro 2 - {profileName} (Device {device.DeviceInfo.MenuLabel}) - {pageDef.Label}";
                        Pages[device].Add(pageDef.UniqueID, panel);
                    }
                    if (pageDef.Children.Length > 0)
                        CreatePanels(pageDef.Children);
                }
            }

            // Creates one panel and all of its controls. ctrlData and parentPanel are passed only
            // for nested panels, whose CtrlPath then gets the control's section appended. A nested
            // panel is built completely, with its own controls registered first, before the parent
            // places it with AddFlexPanel.
            FlexPanel FlexPanelFromDefinition(ContentHostDefinition pageDef, ControlDefinition? ctrlData = null, FlexPanel? parentPanel = null)
            {
                var panel = ctrlData is null
                    ? new FlexPanel(pageDef)
                    : new FlexPanel(pageDef, ctrlData.Section);

                panel.ParentPanel = parentPanel;

                foreach (var childCtrl in pageDef.FileData?.Controls ?? [ ])
                {
                    // Unknown entries are dropped without an error. A FlexPanel entry looks up its
                    // definition in device.FlexPanels by Variable, which throws
                    // KeyNotFoundException if the name is absent.
                    if (childCtrl.Type == ControlType.Unknown)
                        continue;
                    else if (childCtrl.Type == ControlType.FlexPanel)
                        panel.AddFlexPanel(childCtrl, FlexPanelFromDefinition(device.FlexPanels[childCtrl.Variable], childCtrl, panel), device);
                    else
                    {
                        // Fields take precedence over Variables for the same name. A name found in
                        // neither produces no control and no error.
                        if (device.Fields.TryGetValue(childCtrl.Variable, out var field))
                            panel.AddControl(childCtrl, field);
                        else if (device.Variables.TryGetValue(childCtrl.Variable, out var variable))
                            panel.AddControl(childCtrl, variable);
                    }
                }
                return panel;
            }
        }

        /// <summary>
        /// Dispatches on the definition's type. Types without a case here, such as Unknown and
        /// FlexPanel, add nothing.
        /// </summary>
        private void AddControl(ControlDefinition ctrlData, IDV2 deviceVariable)
        {
            switch (ctrlData.Type)
            {
                case ControlType.Button:
                    AddButton(ctrlData, deviceVariable);
                    break;
                case ControlType.CheckBox:
                    AddCheckBox(ctrlData, deviceVariable);
                    break;
                case ControlType.ComboBox:
                    AddComboBox(ctrlData, deviceVariable);
                    break;
                case ControlType.Counter:
                    AddCounter(ctrlData, deviceVariable);
                    break;
                case ControlType.Graph:
                    AddGraph(ctrlData, deviceVariable);
                    break;
                case ControlType.ListBox:
                    AddListBox(ctrlData, deviceVariable);
                    break;
                case ControlType.RadioBox:
                    AddRadioBox(ctrlData, deviceVariable);
                    break;
                case ControlType.RadioButton:
                    AddRadioButton(ctrlData, deviceVariable);
                    break;
                case ControlType.StaticText:
                    AddStaticText(ctrlData, deviceVariable);
                    break;
                case ControlType.Table:
                    AddTable(ctrlData, deviceVariable);
                    break;
                case ControlType.TextBox:
                    AddTextBox(ctrlData, deviceVariable);
                    break;
            }
        }
        // Constructor helper
        private void AddButton(ControlDefinition ctrlData, IDV2 deviceVariable)
        {
            // Full control name, for example panel path P1 with section Freq gives P1.Freq. The
            // same string is the key in _elements, in ControlLookup and in the ControlMessage.
            string name = CtrlPath + "." + ctrlData.Section;

            // Position comes from the left and top margins with top-left alignment, so X and Y act
            // as offsets from the grid's corner. Tag carries the variable back to the event
            // handlers.
            Button button = new Button
            {
                Content = ctrlData.Label,
                Height = ctrlData.H,
                Width = ctrlData.W,
                Margin = new Thickness(ctrlData.X, ctrlData.Y, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Visibility = ctrlData.IsHidden ? Visibility.Hidden : Visibility.Visible,
                Tag = deviceVariable
            };
            _elements[name] = button;
            _elementTypes[name] = ControlType.Button;
            // Registering the ControlMessage on the variable is what lets Dim, Error, Warning,
            // Normal and SetInProgressControls reach this instance.
            deviceVariable.UIControls.Add(new(ControlType.Button, button, this, ctrlData, name));

            pageLayoutGrid.Children.Add(button);
            button.MouseEnter += OnMouseover_Event;
            button.Click += ButtonClicked_Event;

            // Overwrites any earlier entry with the same name. Buttons get no _inProgressUpdates
            // entry, so SetInProgressControls must not be called for them.
            ControlLookup[deviceVariable.Device][name] = new ElementLookupStub(button, ControlType.Button, name);
        }
        // Constructor helper
        private void AddCheckBox(ControlDefinition ctrlData, IDV2 deviceVariable)
        {
            string name = CtrlPath + "." + ctrlData.Section;

            var checkBox = new WPFCheckBox()
            {
                Content = ctrlData.Label.Replace("_", "__"),
                Height = ctrlData.H,
                Width = ctrlData.W,
                Margin = new Thickness(ctrlData.X, ctrlData.Y, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Visibility = ctrlData.IsHidden ? Visibility.Hidden : Visibility.Visible,
                Tag = deviceVariable
            };
            _elements[name] = checkBox;
            _elementTypes[name] = ControlType.CheckBox;
            deviceVariable.UIControls.Add(new(ControlType.CheckBox, checkBox, this, ctrlData, name));

            pageLayoutGrid.Children.Add(checkBox);
            checkBox.MouseEnter += OnMouseover_Event;
            // Both transitions go to the same handler, which reads IsChecked to learn the new
            // state.
            checkBox.Checked += Checked_Event;
            checkBox.Unchecked += Checked_Event;

            ControlLookup[deviceVariable.Device][name] = new ElementLookupStub(checkBox, ControlType.CheckBox, name);

            // Registers the counter that SetInProgressControls raises and Checked_Event consumes.
            // Add throws if this instance was already registered.
            _inProgressUpdates.Add(checkBox, 0);
        }
        // Constructor helper
        private void AddComboBox(ControlDefinition ctrlData, IDV2 deviceVariable)
        {
            string name = CtrlPath + "." + ctrlData.Section;

            // The cast to IDV2Selector throws InvalidCastException if the variable behind a
            // ComboBox is not a selector. The items shown depend on this control's Key, so two
            // controls on one variable can list different entries.
            ComboBox comboBox = new ComboBox
            {
                Height = ctrlData.H,
                Width = ctrlData.W,
                Margin = new Thickness(ctrlData.X, ctrlData.Y, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Visibility = ctrlData.IsHidden ? Visibility.Hidden : Visibility.Visible,
                ItemsSource = ((IDV2Selector)deviceVariable).GetDisplayItems(ctrlData.Key),
                Tag = deviceVariable
            };
            _elements[name] = comboBox;
            _elementTypes[name] = ControlType.ComboBox;
            deviceVariable.UIControls.Add(new(ControlType.ComboBox, comboBox, this, ctrlData, name));

            pageLayoutGrid.Children.Add(comboBox);
            comboBox.MouseEnter += OnMouseover_Event;
            comboBox.SelectionChanged += ComboBoxSelectionChanged_Event;
            // Lets Space or Enter open the list and commit the focused item; see OnPreviewKeyDown.
            comboBox.PreviewKeyDown += OnPreviewKeyDown;

            ControlLookup[deviceVariable.Device][name] = new ElementLookupStub(comboBox, ControlType.ComboBox, name);

            _inProgressUpdates.Add(comboBox, 0);
        }
        // Constructor helper
        private void AddCounter(ControlDefinition ctrlData, IDV2 deviceVariable)
        {
            string name = CtrlPath + "." + ctrlData.Section;

            // Only mouseover is wired for the counter here: it has no change handler and no
            // in-progress entry.
            var counter = new Counter
            {
                Height = ctrlData.H,
                Width = ctrlData.W,
                Margin = new Thickness(ctrlData.X, ctrlData.Y, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Visibility = ctrlData.IsHidden ? Visibility.Hidden : Visibility.Visible,
                Tag = deviceVariable
            };
            _elements[name] = counter;
            _elementTypes[name] = ControlType.Counter;
            deviceVariable.UIControls.Add(new(ControlType.Counter, counter, this, ctrlData, name));

            pageLayoutGrid.Children.Add(counter);
            counter.MouseEnter += OnMouseover_Event;

            ControlLookup[deviceVariable.Device][name] = new ElementLookupStub(counter, ControlType.Counter, name);
        }
        // Constructor helper
        private void AddFlexPanel(ControlDefinition ctrlData, FlexPanel flexPanel, Device device)
        {
            // Places a nested panel that is already built. Unlike other controls, it is not added
            // to any variable's UIControls, and no Tag is set on it here.
            string name = CtrlPath + "." + ctrlData.Section;

            // The outer size comes from the parent's control entry, while the inner grid keeps the
            // size from the nested panel's own definition.
            flexPanel.Height = ctrlData.H;
            flexPanel.Width = ctrlData.W;
            flexPanel.Margin = new Thickness(ctrlData.X, ctrlData.Y, 0, 0);
            flexPanel.VerticalAlignment = VerticalAlignment.Top;
            flexPanel.HorizontalAlignment = HorizontalAlignment.Left;
            flexPanel.Visibility = ctrlData.IsHidden ? Visibility.Hidden : Visibility.Visible;
            _elements[name] = flexPanel;
            _elementTypes[name] = ControlType.FlexPanel;

            pageLayoutGrid.Children.Add(flexPanel);
            // The device is passed in explicitly because a nested panel has no variable to take it
            // from.
            ControlLookup[device][name] = new ElementLookupStub(flexPanel, ControlType.FlexPanel, name);
            childFlexPanels.Add(flexPanel);
        }
        // Constructor helper
        private void AddGraph(ControlDefinition ctrlData, IDV2 deviceVariable)
        {
            // The plot gets no Tag, so WalkFlexPanel never visits it, and the status painters have
            // no Graph case. It is still listed in the variable's UIControls.
            string name = CtrlPath + "." + ctrlData.Section;

            var wpfPlot = new WpfPlot
            {
                Height = ctrlData.H,
                Width = ctrlData.W,
                Margin = new Thickness(ctrlData.X, ctrlData.Y, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Visibility = ctrlData.IsHidden ? Visibility.Hidden : Visibility.Visible
            };
            _elements[name] = wpfPlot;
            _elementTypes[name] = ControlType.Graph;
            deviceVariable.UIControls.Add(new(ControlType.Graph, wpfPlot, this, ctrlData, name));

            pageLayoutGrid.Children.Add(wpfPlot);
            wpfPlot.MouseEnter += OnMouseover_Event;

            ControlLookup[deviceVariable.Device][name] = new ElementLookupStub(wpfPlot, ControlType.Graph, name);
        }
        // Constructor helper
        private void AddListBox(ControlDefinition ctrlData, IDV2 deviceVariable)
        {
            string name = CtrlPath + "." + ctrlData.Section;

            ListBox listBox = new ListBox
            {
                Height = ctrlData.H,
                Width = ctrlData.W,
                Margin = new Thickness(ctrlData.X, ctrlData.Y, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Visibility = ctrlData.IsHidden ? Visibility.Hidden : Visibility.Visible,
                ItemsSource = ((IDV2Selector)deviceVariable).GetDisplayItems(ctrlData.Key),
                Tag = deviceVariable
            };
            _elements[name] = listBox;
            _elementTypes[name] = ControlType.ListBox;
            deviceVariable.UIControls.Add(new(ControlType.ListBox, listBox, this, ctrlData, name));

            pageLayoutGrid.Children.Add(listBox);
            listBox.MouseEnter += OnMouseover_Event;
            listBox.SelectionChanged += ListBoxSelectionChanged_Event;

            ControlLookup[deviceVariable.Device][name] = new ElementLookupStub(listBox, ControlType.ListBox, name);

            _inProgressUpdates.Add(listBox, 0);
        }
        // Constructor helper
        private void AddRadioBox(ControlDefinition ctrlData, IDV2 deviceVariable)
        {
            // Builds a ComboBox shown as a list of radio buttons. The template selector uses one
            // template for items in the open dropdown and another for the selected item in the
            // closed box, and the dropdown is capped at 500 high.
            string name = CtrlPath + "." + ctrlData.Section;

            ComboBox comboBox = new ComboBox
            {
                Height = ctrlData.H,
                Width = ctrlData.W,
                Margin = new Thickness(ctrlData.X, ctrlData.Y, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Visibility = ctrlData.IsHidden ? Visibility.Hidden : Visibility.Visible,
                Tag = deviceVariable,
                ItemTemplateSelector = new ComboBoxTemplateSelector
                {
                    DropdownItemsTemplate = base.Resources["DropdownItemDataTemplate"] as DataTemplate,
                    SelectedItemTemplate = base.Resources["RadioBoxItemDataTemplate"] as DataTemplate
                },
                MaxDropDownHeight = 500
            };
            // Each selector entry is wrapped with its index and the owning ComboBox, so
            // RadioBox_Click and OnPreviewKeyDown can map a clicked or focused item back to a
            // SelectedIndex. Example: three entries yield wrappers for indices 0, 1 and 2, in
            // order.
            var behindData = ((IDV2Selector)deviceVariable).GetSelectorData(ctrlData.Key);
            var wrappedData = new List<RadioButtonDataContext>(behindData.Count);
            for (int i = 0; i < behindData.Count; ++i)
                wrappedData.Add(new(behindData, i, comboBox));
            comboBox.ItemsSource = wrappedData;

            // Adds an implicit style keyed by the ComboBoxItem type, which caps every item of this
            // box at 500 wide. The same Style instance is shared by all radio boxes.
            comboBox.Resources.Add(typeof(ComboBoxItem), _itemWidth);

            _elements[name] = comboBox;
            _elementTypes[name] = ControlType.RadioBox;
            deviceVariable.UIControls.Add(new(ControlType.RadioBox, comboBox, this, ctrlData, name));

            pageLayoutGrid.Children.Add(comboBox);
            comboBox.MouseEnter += OnMouseover_Event;
            // Unlike the plain ComboBox handler, this one also keeps each item's IsSelected flag
            // in step with the selection.
            comboBox.SelectionChanged += RadioBoxSelectionChanged_Event;
            comboBox.PreviewKeyDown += OnPreviewKeyDown;

            ControlLookup[deviceVariable.Device][name] = new ElementLookupStub(comboBox, ControlType.RadioBox, name);

            _inProgressUpdates.Add(comboBox, 0);
        }
        /// <summary>
        /// Builds one RadioButton per selector entry in a vertical stack. The layout is chosen
        /// once, from entry 0: a non-empty first description gives a title plus a wrapped
        /// description, a non-empty first title gives a bold title, and otherwise the plain Text
        /// entry is used. Entry 0 is read before the loop, so the selector data needs at least one
        /// entry.
        /// </summary>
        private StackPanel CreateRadioButtonStackPanel(ControlDefinition ctrlData, ISelectorData2 selectorData, string uniqueName, GroupBox? gb = null)
        {
            StackPanel stackPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };

            bool hasDescriptions = !string.IsNullOrEmpty(selectorData.Descriptions[0]);
            bool hasNames = hasDescriptions || !string.IsNullOrEmpty(selectorData.Titles[0]);

            var arial = new FontFamily("Arial");
            for (int i = 0; i < selectorData.Count; ++i)
            {
                // Using the control's full name as GroupName makes the buttons of one control
                // mutually exclusive and independent of every other control's group. Tag records
                // the host (the GroupBox when given, otherwise this StackPanel), the key and the
                // entry index for RadioButton_Checked.
                RadioButton tempButton = new RadioButton
                {
                    GroupName = uniqueName,
                    Tag = new RadioButtonLookup(gb ?? (FrameworkElement)stackPanel, ctrlData.Key, i)
                };
                if (hasDescriptions)
                {
                    StackPanel rbSP = new StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Vertical,
                        Margin = new Thickness(2)
                    };
                    rbSP.Children.Add(
                        new TextBlock
                        {
                            FontWeight = FontWeights.Bold,
                            FontFamily = arial,
                            FontSize = 12,
                            Text = selectorData.Titles[i]
                        });
                    rbSP.Children.Add(
                        new TextBlock
                        {
                            FontFamily = arial,
                            FontSize = 10,
                            Text = selectorData.Descriptions[i],
                            TextWrapping = TextWrapping.Wrap
                        });
                    tempButton.Content = rbSP;
                }
                else if (hasNames)
                {
                    tempButton.Content =
                        new TextBlock
                        {
                            FontWeight = FontWeights.Bold,
                            FontFamily = arial,
                            FontSize = 12,
                            Text = selectorData.Titles[i]
                        };
                    tempButton.VerticalContentAlignment = VerticalAlignment.Center;
                    tempButton.Margin = new Thickness(2);
                }
                else
                {
                    tempButton.Content = selectorData.Text[i];
                    tempButton.VerticalContentAlignment = VerticalAlignment.Center;
                    tempButton.Margin = new Thickness(2);
                }
                // Only Checked is handled, because switching the selection raises it once, for the
                // newly chosen button.
                tempButton.Checked += RadioButton_Checked;
                stackPanel.Children.Add(tempButton);
            }
            return stackPanel;
        }
        // Constructor helper (RadioBox)
        private void AddRadioButton_GroupBox(ControlDefinition ctrlData, IDV2 deviceVariable)
        {
            // Used when the control has a label, which becomes the header. MaxHeight is set
            // instead of Height, so the box can shrink to fit its buttons.
            string name = CtrlPath + "." + ctrlData.Section;

            GroupBox groupBox = new GroupBox
            {
                MaxHeight = ctrlData.H,
                Width = ctrlData.W,
                Margin = new Thickness(ctrlData.X, ctrlData.Y, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Visibility = ctrlData.IsHidden ? Visibility.Hidden : Visibility.Visible,
                Header = ctrlData.Label.Replace("_", "__"),
                Tag = deviceVariable
            };
            // A null selector data result throws, with the control's KEY entry in the message.
            StackPanel stackPanel = CreateRadioButtonStackPanel(ctrlData, ((IDV2Selector)deviceVariable).GetSelectorData(ctrlData.Key) ?? throw new NullReferenceException("Control " + ctrlData.GetError("KEY") + " could not be rendered into a selector data entry for a radio box, how did this happen?"), name, groupBox);
            groupBox.Content = stackPanel;

            _elements[name] = groupBox;
            _elementTypes[name] = ControlType.RadioButton;
            deviceVariable.UIControls.Add(new(ControlType.RadioButton, groupBox, this, ctrlData, name));

            pageLayoutGrid.Children.Add(groupBox);
            groupBox.MouseEnter += OnMouseover_Event;

            // The host registered in ControlLookup is the GroupBox, not the inner StackPanel.
            ControlLookup[deviceVariable.Device][name] = new ElementLookupStub(groupBox, ControlType.RadioBox, name);

            // The counter is keyed by the GroupBox, the same object RadioButton_Checked takes from
            // each button's Tag.
            _inProgressUpdates.Add(groupBox, 0);
        }
        // Constructor helper (RadioBox)
        private void AddRadioButton_NoGroupBox(ControlDefinition ctrlData, IDV2 deviceVariable)
        {
            // Works like the GroupBox variant, but the StackPanel itself is the host, the counter
            // key and the Tag carrier, and its size limits are maxima rather than fixed sizes.
            string name = CtrlPath + "." + ctrlData.Section;

            StackPanel stackPanel = CreateRadioButtonStackPanel(ctrlData, ((IDV2Selector)deviceVariable).GetSelectorData(ctrlData.Key) ?? throw new NullReferenceException("Control " + ctrlData.GetError("KEY") + " could not be rendered into a selector data entry for a radio box, how did this happen?"), name);
            stackPanel.MaxHeight = ctrlData.H;
            stackPanel.MaxWidth = ctrlData.W;
            stackPanel.Margin = new Thickness(ctrlData.X, ctrlData.Y, 0, 0);
            stackPanel.VerticalAlignment = VerticalAlignment.Top;
            stackPanel.HorizontalAlignment = HorizontalAlignment.Left;
            stackPanel.Visibility = ctrlData.IsHidden ? Visibility.Hidden : Visibility.Visible;
            stackPanel.Tag = deviceVariable;

            _elements[name] = stackPanel;
            _elementTypes[name] = ControlType.RadioButton;
            deviceVariable.UIControls.Add(new(ControlType.RadioButton, stackPanel, this, ctrlData, name));

            pageLayoutGrid.Children.Add(stackPanel);
            stackPanel.MouseEnter += OnMouseover_Event;

            ControlLookup[deviceVariable.Device][name] = new ElementLookupStub(stackPanel, ControlType.RadioBox, name);

            _inProgressUpdates.Add(stackPanel, 0);
        }
        // Constructor helper (RadioBox)
        private void AddRadioButton(ControlDefinition ctrlData, IDV2 deviceVariable)
        {
            // A null or empty label selects the bare StackPanel form; any other label gets a
            // GroupBox with that header.
            if (string.IsNullOrEmpty(ctrlData.Label))
                AddRadioButton_NoGroupBox(ctrlData, deviceVariable);
            else
                AddRadioButton_GroupBox(ctrlData, deviceVariable);
        }

        // Constructor helper
        private void AddStaticText(ControlDefinition ctrlData, IDV2 deviceVariable)
        {
            // Only placement and Tag are set: no text is assigned here and no change handler is
            // attached.
            string name = CtrlPath + "." + ctrlData.Section;

            TextBlock textBlock = new TextBlock
            {
                Height = ctrlData.H,
                Width = ctrlData.W,
                Margin = new Thickness(ctrlData.X, ctrlData.Y, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Visibility = ctrlData.IsHidden ? Visibility.Hidden : Visibility.Visible,
                Tag = deviceVariable
            };
            _elements[name] = textBlock;
            _elementTypes[name] = ControlType.StaticText;
            deviceVariable.UIControls.Add(new(ControlType.StaticText, textBlock, this, ctrlData, name));

            pageLayoutGrid.Children.Add(textBlock);
            textBlock.MouseEnter += OnMouseover_Event;

            ControlLookup[deviceVariable.Device][name] = new ElementLookupStub(textBlock, ControlType.StaticText, name);
        }
        // Constructor helper
        private void AddTable(ControlDefinition ctrlData, IDV2 deviceVariable)
        {
            // Row selection arrives through SelectedRowIndexChanged. No in-progress entry is
            // created for tables.
            string name = CtrlPath + "." + ctrlData.Section;

            var table = new Table
            {
                Height = ctrlData.H,
                Width = ctrlData.W,
                Margin = new Thickness(ctrlData.X, ctrlData.Y, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Visibility = ctrlData.IsHidden ? Visibility.Hidden : Visibility.Visible,
                Tag = deviceVariable
            };
            _elements[name] = table;
            _elementTypes[name] = ControlType.Table;
            deviceVariable.UIControls.Add(new(ControlType.Table, table, this, ctrlData, name));

            pageLayoutGrid.Children.Add(table);
            table.MouseEnter += OnMouseover_Event;
            table.SelectedRowIndexChanged += TableSelectedRowIndexChanged_Event;

            ControlLookup[deviceVariable.Device][name] = new ElementLookupStub(table, ControlType.Table, name);
        }
        // Constructor helper
        private void AddTextBox(ControlDefinition ctrlData, IDV2 deviceVariable)
        {
            string name = CtrlPath + "." + ctrlData.Section;

            // Text wraps and a vertical scroll bar appears only when the content overflows.
            TextBox textBox = new TextBox
            {
                Height = ctrlData.H,
                Width = ctrlData.W,
                Margin = new Thickness(ctrlData.X, ctrlData.Y, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Visibility = ctrlData.IsHidden ? Visibility.Hidden : Visibility.Visible,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                TextWrapping = TextWrapping.WrapWithOverflow,
                Tag = deviceVariable
            };
            _elements[name] = textBox;
            _elementTypes[name] = ControlType.TextBox;
            deviceVariable.UIControls.Add(new(ControlType.TextBox, textBox, this, ctrlData, name));

            pageLayoutGrid.Children.Add(textBox);
            // The text box handlers work together through _tbState. Focus or mouse-down records
            // the starting text, TextChanged toggles the edit or normal look against it, and Enter
            // or focus loss commits through PushTextBoxUpdate.
            textBox.TextChanged += TextBoxTextChanged_Event;
            textBox.PreviewMouseDown += TextBoxPreviewMouseDown_Event;
            textBox.MouseEnter += OnMouseover_Event;
            textBox.PreviewKeyDown += TextBoxPreviewKeyDown_Event;
            textBox.KeyUp += TextBoxKeyUp_Event;
            textBox.GotFocus += TextBoxGainFocus_Event;
            textBox.LostFocus += TextBoxLoseFocus_Event;
            textBox.MouseDoubleClick += TextBoxDoubleClick_Event;

            ControlLookup[deviceVariable.Device][name] = new ElementLookupStub(textBox, ControlType.TextBox, name);
        }

        /// <summary>
        /// Runs the button's update under the UI lock. The variable update and the script pass run
        /// on the thread pool, then PythonUpdateUI runs after the await, back on the UI thread. The
        /// Tag must be a DVControl, or the cast throws, and no loading flag or in-progress counter
        /// is checked here.
        /// </summary>
        private static async void ButtonClicked_Event(object sender, RoutedEventArgs e)
        {
            Button button;
            // Holding the lock across both awaits keeps other handlers from running between the
            // update and the UI refresh.
            using (await StateMachine.UILock.LockAsync())
            {
                button = (Button)sender;
                var dv = (DVControl)button.Tag;
                await Task.Run(async () =>
                {
                    dv.Update();
                    await dv.Device.PythonUpdate();
                });
                await dv.Device.PythonUpdateUI();
            }
        }
        /// <summary>
        /// A positive counter means the change came from code, so one count is consumed and nothing
        /// is written back. Otherwise, outside profile loading and once the app is loaded, the new
        /// state is pushed into the variable.
        /// </summary>
        private static async void Checked_Event(object sender, RoutedEventArgs e)
        {
            if (_inProgressUpdates[sender] > 0)
                --_inProgressUpdates[sender];
            else if (!StateMachine.ProfileLoading && App.IsLoaded)
            {
                WPFCheckBox cb;
                using (await StateMachine.UILock.LockAsync())
                {
                    cb = (WPFCheckBox)sender;
                    var dv = (IDV2Numeric)cb.Tag;
                    // IsChecked is read on the UI thread before Task.Run, because WPF controls may
                    // not be touched from a pool thread. An indeterminate null state counts as
                    // false.
                    bool newValue = cb.IsChecked.GetValueOrDefault();
                    await Task.Run(async () =>
                    {
                        dv.IsChecked = newValue;
                        await dv.Device.PythonUpdate();
                    });
                    await dv.Device.PythonUpdateUI();
                }
            }
        }
        /// <summary>
        /// The counter is keyed by the host taken from the button's Tag, not by the button, because
        /// only hosts are registered in _inProgressUpdates. The index and key come from that Tag as
        /// well, so no control state is read inside Task.Run.
        /// </summary>
        private async void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            var rb = (RadioButton)sender;
            var lookup = (RadioButtonLookup)rb.Tag;
            var ctrl = lookup.Host;
            if (_inProgressUpdates[ctrl] > 0)
            {
                --_inProgressUpdates[ctrl];
                return;
            }
            else if (StateMachine.ProfileLoading || !App.IsLoaded)
                return;
            using (await StateMachine.UILock.LockAsync())
            {
                IDV2Selector dv = (IDV2Selector)ctrl.Tag;
                await Task.Run(async () =>
                {
                    dv.SetIndex(lookup.Index, lookup.Key);
                    await dv.Device.PythonUpdate();
                });
                await dv.Device.PythonUpdateUI();
            }
        }

        /// <summary>
        /// On a closed box, Space or Enter opens it. On an open box they commit the focused item,
        /// close the list and return focus to the box. Other keys keep their default handling.
        /// </summary>
        private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space || e.Key == Key.Enter)
            {
                var cb = (ComboBox)sender;
                if (cb.IsDropDownOpen)
                {
                    var cbItem = Keyboard.FocusedElement as ComboBoxItem;
                    // Radio box items carry a RadioButtonDataContext; plain combo box items are
                    // selected through SelectedItem instead.
                    if (cbItem?.DataContext is RadioButtonDataContext rbdc)
                    {
                        if (rbdc.Index != cb.SelectedIndex)
                            cb.SelectedIndex = rbdc.Index;
                        else
                        {
                            // WPF raises no SelectionChanged when the same index is selected
                            // again, so one is raised by hand with the item as both removed and
                            // added, and the value is pushed anyway.
                            // RadioBoxSelectionChanged_Event clears removed items before marking
                            // added ones, so the item ends up selected.
                            var items = new List<RadioButtonDataContext> { rbdc };
                            cb.RaiseEvent(new SelectionChangedEventArgs(Selector.SelectionChangedEvent, items, items));
                        }
                    }
                    else if (cbItem != null)
                        cb.SelectedItem = cbItem;
                    cb.IsDropDownOpen = false;
                    Keyboard.Focus(cb);
                }
                else
                    cb.IsDropDownOpen = true;
            }
        }
        /// <summary>
        /// Finds this box's own ControlMessage among the variable's controls to get its Key,
        /// because one variable can be shown by several controls with different keys. The index and
        /// key are captured on the UI thread. An index of -1, a cleared selection, skips SetIndex,
        /// but the script pass still runs.
        /// </summary>
        private static async void ComboBoxSelectionChanged_Event(object sender, SelectionChangedEventArgs e)
        {
            if (_inProgressUpdates[sender] > 0)
                --_inProgressUpdates[sender];
            else if (!StateMachine.ProfileLoading && App.IsLoaded)
                using (await StateMachine.UILock.LockAsync())
                {
                    var cb = (ComboBox)sender;
                    var dv = (IDV2Selector)cb.Tag;
                    var ctrlData = dv.UIControls.First(x => x.ControlInstance == cb).ControlINIData;
                    var idx = cb.SelectedIndex;
                    await Task.Run(async () =>
                    {
                        if (idx != -1)
                            dv.SetIndex(idx, ctrlData.Key);
                        await dv.Device.PythonUpdate();
                    });
                    await dv.Device.PythonUpdateUI();
                }
        }
        /// <summary>
        /// The IsSelected flags are synced first, on every event including those caused by code, so
        /// the radio visuals always follow the selection. RadioButtonDataContext.InProgress is
        /// raised during the sync and then restored to its previous value rather than to false, so
        /// a nested call keeps the outer caller's flag. The rest follows
        /// ComboBoxSelectionChanged_Event.
        /// </summary>
        private static async void RadioBoxSelectionChanged_Event(object sender, SelectionChangedEventArgs e)
        {
            bool prev = RadioButtonDataContext.InProgress;
            RadioButtonDataContext.InProgress = true;
            foreach (RadioButtonDataContext removed in e.RemovedItems)
                removed.IsSelected = false;
            foreach (RadioButtonDataContext added in e.AddedItems)
                added.IsSelected = true;
            RadioButtonDataContext.InProgress = prev;

            if (_inProgressUpdates[sender] > 0)
                --_inProgressUpdates[sender];
            else if (!StateMachine.ProfileLoading && App.IsLoaded)
                using (await StateMachine.UILock.LockAsync())
                {
                    var cb = (ComboBox)sender;
                    var dv = (IDV2Selector)cb.Tag;
                    var ctrlData = dv.UIControls.First(x => x.ControlInstance == cb).ControlINIData;
                    var idx = cb.SelectedIndex;
                    await Task.Run(async () =>
                    {
                        if (idx != -1)
                            dv.SetIndex(idx, ctrlData.Key);
                        await dv.Device.PythonUpdate();
                    });
                    await dv.Device.PythonUpdateUI();
                }
        }
        /// <summary>
        /// Follows the combo box handler; the Key of this list box's own ControlMessage picks the
        /// selector entry.
        /// </summary>
        private static async void ListBoxSelectionChanged_Event(object sender, SelectionChangedEventArgs e)
        {
            if (_inProgressUpdates[sender] > 0)
                --_inProgressUpdates[sender];
            else if (!StateMachine.ProfileLoading && App.IsLoaded)
                using (await StateMachine.UILock.LockAsync())
                {
                    var lb = (ListBox)sender;
                    var dv = (IDV2Selector)lb.Tag;
                    var ctrlData = dv.UIControls.First(x => x.ControlInstance == lb).ControlINIData;
                    var idx = lb.SelectedIndex;
                    await Task.Run(async () =>
                    {
                        if (idx != -1)
                            dv.SetIndex(idx, ctrlData.Key);
                        await dv.Device.PythonUpdate();
                    });
                    await dv.Device.PythonUpdateUI();
                }
        }
        /// <summary>
        /// The event comes from the DataGrid inside the Table, so the Table is found two Parent
        /// steps up: DataGrid, then its Grid, then the Table, and the casts depend on that nesting.
        /// Without an in-progress counter, only the loading flags suppress updates.
        /// </summary>
        private static async void TableSelectedRowIndexChanged_Event(object sender, SelectedCellsChangedEventArgs e)
        {
            if (!StateMachine.ProfileLoading && App.IsLoaded)
            {
                Table table;
                using (await StateMachine.UILock.LockAsync())
                {
                    table = (Table)((Grid)((DataGrid)sender).Parent).Parent;
                    var dv = (DVControl)table.Tag;
                    await Task.Run(async () =>
                    {
                        dv.Update();
                        await dv.Device.PythonUpdate();
                    });
                    await dv.Device.PythonUpdateUI();
                }
            }
        }

        /// <summary>
        /// Marks a plain Enter as handled, so it does not reach the text box as input;
        /// TextBoxKeyUp_Event then commits. Shift+Enter passes through.
        /// </summary>
        private static void TextBoxPreviewKeyDown_Event(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                e.Handled = true;
        }
        /// <summary>
        /// Double-clicking selects the whole value, so typing replaces it.
        /// </summary>
        private static void TextBoxDoubleClick_Event(object sender, MouseButtonEventArgs e) => ((TextBox)sender).SelectAll();
        /// <summary>
        /// Snapshots the text when editing begins. An existing snapshot is kept, so the starting
        /// text survives repeated focus changes or clicks until a commit. Controls for which
        /// GetCtrlPath returns no path are ignored.
        /// </summary>
        private static void TextBoxGainFocus_Event(object sender, RoutedEventArgs e)
        {
            var ctrl = (TextBox)sender;
            if (((IDV2)ctrl.Tag).GetCtrlPath(ctrl) is not string ctrlName)
                return;
            if (!_tbState.ContainsKey(ctrlName))
                _tbState[ctrlName] = new(ctrl.Text);
        }
        /// <summary>
        /// Takes the same snapshot as on focus, on mouse-down as well, so clicking into the box
        /// also records the starting text.
        /// </summary>
        private static void TextBoxPreviewMouseDown_Event(object sender, MouseButtonEventArgs e)
        {
            var ctrl = (TextBox)sender;
            if (((IDV2)ctrl.Tag).GetCtrlPath(ctrl) is not string ctrlName)
                return;
            if (!_tbState.ContainsKey(ctrlName))
                _tbState[ctrlName] = new(ctrl.Text);
        }
        /// <summary>
        /// Commits on focus loss. The snapshot is removed first, then changed text is parsed and
        /// pushed. Unchanged text that no longer validates is replaced by the variable's displayed
        /// value, and without a snapshot nothing happens.
        /// </summary>
        private static async void TextBoxLoseFocus_Event(object sender, RoutedEventArgs e)
        {
            if (StateMachine.ProfileLoading)
                return;
            var ctrl = (TextBox)sender;
            var dv = (IDV2)ctrl.Tag;
            if (dv.GetCtrlPath(ctrl) is not string ctrlName)
                return;
            if (!_tbState.TryGetValue(ctrlName, out TextBoxState state))
                return;
            _tbState.Remove(ctrlName);
            string text = ctrl.Text;

            // Example: a snapshot of 10 with text 12 pushes 12, while a snapshot of 10 with text
            // 10 only re-validates.
            if (text != state.InitialTextboxText)
                await PushTextBoxUpdate(ctrl, dv, ctrlName, state, text);
            else
            {
                if (!dv.Validate(text))
                {
                    // The display script's result is used when there is one, otherwise the
                    // variable's own serialization.
                    ctrl.Text = IronPythonManager.ExecuteDisplayFunction(dv) ?? dv.Serialize();
                    state.SetNormalState(ctrl);
                }
            }
        }
        /// <summary>
        /// This function SHOULD be running synchronously in `App` WPF UI thread,
        /// however asynchronous methods trigger via the message queue even if they run synchronously,
        /// causing it to execute after it is too late to prevent a newline in the TextBox's string buffer.
        /// See also FlexPanel.TextBoxLoseFocus_Event code.
        /// </summary>
        private static async void TextBoxKeyUp_Event(object sender, KeyEventArgs e)
        {
            // Only a bare Enter commits; Enter with Shift, Ctrl or Alt is ignored here.
            ModifierKeys modKeys = Keyboard.Modifiers;
            if (e.Key == Key.Enter && !modKeys.HasFlag(ModifierKeys.Shift) && !modKeys.HasFlag(ModifierKeys.Control) && !modKeys.HasFlag(ModifierKeys.Alt))
            {
                var ctrl = (TextBox)sender;
                var dv = (IDV2)ctrl.Tag;
                if (dv.GetCtrlPath(ctrl) is not string ctrlName)
                    return;
                if (!_tbState.TryGetValue(ctrlName, out TextBoxState state))
                    return;
                // The snapshot is replaced with the submitted text before the push, so TextChanged
                // afterwards compares against what was submitted. The previous state object still
                // goes to PushTextBoxUpdate, and because a snapshot remains, a successful push
                // leaves the typed text unchanged.
                _tbState[ctrlName] = new(ctrl.Text);
                string text = ctrl.Text;
                await PushTextBoxUpdate(ctrl, dv, ctrlName, state, text);
            }
        }
        /// <summary>
        /// Only restyles the box: text that differs from the snapshot shows the edit look, and
        /// matching text shows the normal look. Without a snapshot nothing is restyled.
        /// </summary>
        private static void TextBoxTextChanged_Event(object sender, TextChangedEventArgs e)
        {
            if (StateMachine.ProfileLoading || !App.IsLoaded)
                return;
            var tbx = (TextBox)sender;
            var dv = (IDV2)tbx.Tag;
            if (dv.GetCtrlPath(tbx) is not string ctrlName)
                return;
            if (_tbState.TryGetValue(ctrlName, out TextBoxState stateObj))
            {
                if (stateObj.InitialTextboxText != tbx.Text)
                    stateObj.SetEditState(tbx);
                else
                    stateObj.SetNormalState(tbx);
            }
        }
        /// <summary>
        /// Parses the text into the variable under the UI lock and shows the outcome through the
        /// text box's look. The parse script's result is used when it returns one, otherwise
        /// Deserialize. On success the UI pass runs, and if no snapshot remains, because focus was
        /// lost, the text is replaced by the canonical display value. On failure a focused box
        /// keeps the typed text in the error or edit look, and an unfocused box is reset to the
        /// variable's current value.
        /// </summary>
        private static async Task PushTextBoxUpdate(TextBox ctrl, IDV2 dv, string name, TextBoxState state, string text)
        {
            using (await StateMachine.UILock.LockAsync())
            {
                // Written inside Task.Run and read after the await, which carries the result back
                // to the UI thread.
                bool parseSucceeded = false;
                await Task.Run(async () =>
                {
                    parseSucceeded = IronPythonManager.ExecuteParseFunction(dv, text) ?? dv.Deserialize(text);
                    if (parseSucceeded)
                    {
                        // The text box belongs to the UI thread, so its look is changed through
                        // the dispatcher from the pool thread.
                        App.Current.Dispatcher.Invoke(() => state.SetNormalState(ctrl));
                        await dv.Device.PythonUpdate();
                    }
                });
                if (parseSucceeded)
                {
                    await dv.Device.PythonUpdateUI();
                    if (!_tbState.ContainsKey(name))
                    {
                        string serializedValue = IronPythonManager.ExecuteDisplayFunction(dv) ?? dv.Serialize();
                        // Assigning only when the text differs avoids an extra TextChanged event.
                        if (ctrl.Text != serializedValue)
                            ctrl.Text = serializedValue;
                    }
                }
                else
                {
                    if (Keyboard.FocusedElement == ctrl)
                    {
                        // A snapshot exists while the box is still being edited, since the Enter
                        // path re-creates it. The old look is cleared, then the error look is
                        // shown if the text is still what was submitted, or the edit look if the
                        // user kept typing. Example: submitting 12x and waiting shows the error
                        // look, while typing on before the parse returns shows the edit look.
                        if (_tbState.TryGetValue(name, out TextBoxState? stateObject))
                        {
                            state.SetNormalState(ctrl);
                            if (ctrl.Text == text)
                                stateObject.SetErrorState(ctrl);
                            else
                                stateObject.SetEditState(ctrl);
                        }
                        else
                        {
                            // The focus-loss path removed the snapshot. While the box still holds
                            // focus, the snapshot is put back, so later commits compare against
                            // the original text.
                            _tbState.Add(name, state);
                            if (ctrl.Text == text)
                                state.SetErrorState(ctrl);
                            else
                                state.SetEditState(ctrl);
                        }
                    }
                    else
                    {
                        // Without focus there is no way to keep editing, so the box shows the
                        // variable's current value in the normal look.
                        ctrl.Text = IronPythonManager.ExecuteDisplayFunction(dv) ?? dv.Serialize();
                        state.SetNormalState(ctrl);
                    }
                }
            }
        }

        /// <summary>
        /// Forwards mouseover to OnUpdateDescription through DelayedEventManager with a 250 ms
        /// delay. With no subscriber, nothing is queued.
        /// </summary>
        private static void OnMouseover_Event(object sender, EventArgs e)
        {
            if (OnUpdateDescription is not null)
                DelayedEventManager.DelayEvent(() => OnUpdateDescription(sender, e), 250);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Drops this panel's references to its elements, nested panels, parent and definition. The
        /// elements and nested panels themselves are not disposed here; Reset disposes nested
        /// panels separately. Calls after the first do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                _elements.Clear();
                _elementTypes.Clear();
                childFlexPanels.Clear();
                ParentPanel = null;
                PageData = null;
                CtrlPath = null;
            }
            _disposed = true;
        }
    }
}
