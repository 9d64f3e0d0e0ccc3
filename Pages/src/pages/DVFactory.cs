using System;
using System.Globalization;
using System.Numerics;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Pages
{
    /// <summary>
    /// Contains methods that create and return new DV instances of different types.
    /// </summary>
    public static partial class DVFactory
    {
        #region Checker Events

        /// <summary>
        /// Handler method to attach to an IDV2's BeforeValueUpdate event. Checks that the new value
        /// is a python Fraction and throws an exception if it is null or not a Fraction.
        /// </summary>
        private static void FractionCheck(object? sender, DVUpdateEventArgs<object> e)
        {
            // A sender that is not an IDV2 is also reported as ArgumentNullException, whatever its
            // actual type.
            IDV2 dv = sender as IDV2 ?? throw new ArgumentNullException(nameof(sender));
            if (e.NewData == null)
                throw new ArgumentNullException($"{dv.Name}.Value assignment failed: value may not be null.");
            if (!IronPythonManager.IsFraction(dv.Device, e.NewData))
                throw new InvalidCastException($"{dv.Name}.Value assignment failed: value is not a python Fraction.");
        }

        /// <summary>
        /// Handler method to attach to an IDV2's BeforeValueUpdate event. Checks value for nullity,
        /// and throws an exception if the new value is null.
        /// </summary>
        private static void StringCheck(object? sender, DVUpdateEventArgs<string> e)
        {
            IDV2 dv = sender as IDV2 ?? throw new ArgumentNullException(nameof(sender));
            if (e.NewData == null)
                throw new ArgumentNullException($"{dv.Name}.Value assignment failed: value may not be null.");
        }

        /// <summary>
        /// Handler method to attach to an IDV2Numeric's BeforeValueUpdate event. Checks that the new value
        /// lies within the inclusive MinValue and MaxValue, and throws an exception if it does not.
        /// </summary>
        private static void ClampCheck<T>(object? sender, DVUpdateEventArgs<T> e)
            where T : struct, INumber<T>
        {
            // The sender must be an IDV2Numeric of the same T, or ArgumentNullException is thrown.
            // Bounds are inclusive: with MinValue 0 and MaxValue 10, 10 is accepted and 11 throws.
            IDV2Numeric<T> dv = sender as IDV2Numeric<T> ?? throw new ArgumentNullException(nameof(sender));
            if (e.NewData < dv.MinValue || e.NewData > dv.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(e), $"{dv.Name}.Value assignment failed: {e.NewData} is outside the range [{dv.MinValue}, {dv.MaxValue}].");
        }
        #endregion

        /// <summary>
        /// Handler method to attach to an IDV2's AfterValueUpdate event. Marks the device
        /// for a python update and updates the UI if necessary.
        /// </summary>
        private static void Synchronize<T>(object? sender, DVUpdateEventArgs<T> e)
        {
            // Every assignment marks a python update, even when the value did not change; only the
            // UI marking depends on IsDifferent.
            IDV2 dv = sender as IDV2 ?? throw new ArgumentNullException(nameof(sender));

            Device device = dv.Device;

            // Mark for Python update.
            device.MarkForPythonUpdate(dv);

            // If value differs from the old value, also mark for UI update in this case.
            if (e.IsDifferent)
                device.MarkForPythonUpdateUI(dv);

            // Mark each of the subscribed DVs for UI update.
            // Subscribers will get marked for python update probably multiple times
            // if this variable receives multiple update calls before they their python updates are performed.
            foreach (IDV2 sub in dv.Subscribers)
                device.MarkForPythonUpdateUI(sub);
        }

        /// <summary>
        /// Handler method to attach to an IDV2's AfterValueUpdate event. Marks the device for a
        /// python update and updates the UI if necessary, and if the regmap is controlling devices,
        /// updates applicable regmap register values.
        /// </summary>
        private static void SynchronizeField(object? sender, DVUpdateEventArgs<ulong> e)
        {
            // Unlike Synchronize, both the python mark and the register write are skipped while
            // the regmap is locked. UI marks for the field and its subscribers happen regardless
            // of the lock.
            IMappedField dv = sender as IMappedField ?? throw new ArgumentNullException(nameof(sender));
            Device device = dv.Device;

            // Mark for Python update only if the regmap is not locked.
            if (!device.RegMap.IsRegMapLocked)
                device.MarkForPythonUpdate(dv);

            // If value differs from the old value, also mark for UI update in this case.
            if (e.IsDifferent)
                device.MarkForPythonUpdateUI(dv);

            // Mark each of the subscribed DVs for UI update.
            // Subscribers will get marked for python update probably multiple times
            // if this variable receives multiple update calls before they their python updates are performed.
            foreach (IDV2 sub in dv.Subscribers)
                device.MarkForPythonUpdateUI(sub);

            // If regmap is controlling devices, write the new data to the applicable registers.
            if (!device.RegMap.IsRegMapLocked)
            {
                // If the value changed or the python thread is inactive, then send
                // this value update down to the regmap registers.
                if (e.IsDifferent || !device.IsPythonActive)
                    device.RegMap.WriteFieldValue(dv);
            }
        }

        #region UpdateUI Helpers

        /// <summary>
        /// Returns the exception instead of throwing it, so that it can sit on the right of ??
        /// throw.
        /// </summary>
        private static InvalidCastException ControlCastFailed(string name, ControlMessage msg) =>
            new($"{name} control instance {msg.ControlPath} says it is a {msg.ControlType}, but failed to cast control as that type.");

        private static InvalidCastException NumericDisplayFailed(string name, ControlMessage msg) =>
            new($"{name} tried to set {msg.ControlType} {msg.ControlPath}, but {name} is not a numeric control (this should never happen).");

        /// <summary>
        /// The sender must be IDV2Numeric; a CheckBox attached to any other DV throws
        /// NumericDisplayFailed.
        /// </summary>
        private static void SetCheckBox(IDV2 dv, ControlMessage control)
        {
            var instance = control.ControlInstance as CheckBox
                ?? throw ControlCastFailed(dv.Name, control);
            bool isChecked = (dv as IDV2Numeric ?? throw NumericDisplayFailed(dv.Name, control)).IsChecked;
            // Assigning IsChecked raises the CheckBox's Checked or Unchecked event. The box is
            // left alone when it already matches, and the in-progress mark is set only when an
            // assignment follows.
            if (instance.IsChecked != isChecked)
            {
                FlexPanel.SetInProgressControls(control);
                instance.IsChecked = isChecked;
            }
        }
        #endregion

        #region UpdateUI Methods

        /// <summary>
        /// Handler method to attach to an integer IDV2 class' <see cref="IDV2.AfterValueUpdateUI"/> event.
        /// An integer may also show as a CheckBox; its other controls are updated as <see cref="FloatUpdateUI{T}"/> updates them.
        /// </summary>
        private static void IntUpdateUI<T>(object? sender, DVUpdateEventArgs<T> e)
            where T : struct, IBinaryInteger<T>
        {
            // FloatUpdateUI has no CheckBox case, so CheckBoxes are handled here first and every
            // other control type is left to it.
            IDV2 dv = sender as IDV2 ?? throw new ArgumentNullException(nameof(sender));
            foreach (var control in dv.UIControls.Where(c => c.ControlType == ControlType.CheckBox))
            {
                SetCheckBox(dv, control);
            }
            FloatUpdateUI(sender, e);
        }

        /// <summary>
        /// Handler method to attach to an integer IDV2Selector class' <see cref="IDV2.AfterValueUpdateUI"/> event.
        /// An integer may also show as a CheckBox; its other controls are updated as <see cref="FloatSelUpdateUI{T}"/> updates them.
        /// </summary>
        private static void IntSelUpdateUI<T>(object? sender, DVUpdateEventArgs<T> e)
            where T : struct, IBinaryInteger<T>
        {
            // Same split as IntUpdateUI, with the remaining selector controls handled by
            // FloatSelUpdateUI.
            IDV2Selector dv = sender as IDV2Selector ?? throw new ArgumentNullException(nameof(sender));
            foreach (var control in dv.UIControls.Where(c => c.ControlType == ControlType.CheckBox))
            {
                SetCheckBox(dv, control);
            }
            FloatSelUpdateUI(sender, e);
        }

        /// <summary>
        /// Handler method to attach to an IDV2 class' <see cref="IDV2.AfterValueUpdateUI"/> event.
        /// Updates the appropriate UI controls attached to the dv.
        /// </summary>
        private static void FloatUpdateUI<T>(object? sender, DVUpdateEventArgs<T> e)
            where T : struct, INumber<T>
        {
            // Control types without a case here are skipped silently. A control whose instance has
            // the wrong type throws, leaving later controls in the list unchanged.
            IDV2 dv = sender as IDV2 ?? throw new ArgumentNullException(nameof(sender));
            foreach (var control in dv.UIControls)
            {
                switch (control.ControlType)
                {
                    // "G" with the invariant culture gives the same text in every locale: 0.5
                    // shows as "0.5", never "0,5", and 1e20 as "1E+20".
                    case ControlType.StaticText:
                        (control.ControlInstance as TextBlock 
                            ?? throw ControlCastFailed(dv.Name, control)).Text =
                            e.NewData.ToString("G", CultureInfo.InvariantCulture);
                        break;
                    case ControlType.TextBox:
                        (control.ControlInstance as TextBox 
                            ?? throw ControlCastFailed(dv.Name, control)).Text =
                            e.NewData.ToString("G", CultureInfo.InvariantCulture);
                        break;
                    case ControlType.Counter:
                        (control.ControlInstance as Counter 
                            ?? throw ControlCastFailed(dv.Name, control)).Text =
                            e.NewData.ToString("G", CultureInfo.InvariantCulture);
                        break;
                }
            }
        }

        /// <summary>
        /// Handler method to attach to an IDV2Selector class' <see cref="IDV2.AfterValueUpdateUI"/> event.
        /// Updates the appropriate UI controls attached to the dv.
        /// </summary>
        private static void FloatSelUpdateUI<T>(object? sender, DVUpdateEventArgs<T> e)
            where T : struct, INumber<T>
        {
            // Each selector control is resolved against the representation under its own
            // ControlINIData.Key, so controls on one DV may use different lists. A key that is not
            // registered throws KeyNotFoundException.
            IDV2Selector dv = sender as IDV2Selector ?? throw new ArgumentNullException(nameof(sender));
            foreach (var control in dv.UIControls)
            {
                switch (control.ControlType)
                {
                    case ControlType.ComboBox:
                    // RadioBox controls must be ComboBox instances; any other instance type
                    // throws.
                    case ControlType.RadioBox:
                        {
                            var instance = control.ControlInstance as ComboBox 
                                ?? throw ControlCastFailed(dv.Name, control);
                            int index = dv.GetIndex(control.ControlINIData.Key);
                            // The index is only assigned on change. The in-progress mark precedes
                            // the assignment because setting SelectedIndex raises
                            // SelectionChanged.
                            if (instance.SelectedIndex != index)
                            {
                                FlexPanel.SetInProgressControls(control);
                                instance.SelectedIndex = index;
                            }
                            break;
                        }
                    case ControlType.ListBox:
                        {
                            var instance = control.ControlInstance as ListBox 
                                ?? throw ControlCastFailed(dv.Name, control);
                            int index = dv.GetIndex(control.ControlINIData.Key);
                            if (instance.SelectedIndex != index)
                            {
                                FlexPanel.SetInProgressControls(control);
                                instance.SelectedIndex = index;
                            }
                            break;
                        }
                    // gb.Content is cast directly, so a GroupBox whose content is not a StackPanel
                    // throws a plain InvalidCastException rather than the ControlCastFailed
                    // message.
                    case ControlType.RadioButton:
                        // If base is group box, hook into the stackpanel. If base is stackpanel, we're already there.
                        StackPanel sp = control.ControlInstance is GroupBox gb
                            ? (StackPanel)gb.Content
                            : control.ControlInstance is StackPanel
                                ? (StackPanel)control.ControlInstance
                                : throw ControlCastFailed(dv.Name, control);
                        int rbIndex = dv.GetIndex(control.ControlINIData.Key);
                        // Only the button whose RadioButtonLookup index matches is checked. Radio
                        // buttons sharing a parent panel form one group in WPF, so checking it
                        // clears the previous one. If no Tag matches, for example with an index of
                        // -1, no button is touched.
                        foreach (var child in sp.Children)
                        {
                            if (child is RadioButton rb)
                            {
                                if (rb.Tag is RadioButtonLookup rbTag && rbTag.Index == rbIndex)
                                {
                                    if (!rb.IsChecked.GetValueOrDefault())
                                    {
                                        FlexPanel.SetInProgressControls(control);
                                        rb.IsChecked = true;
                                        // The loop stops only after changing a button; if the
                                        // match is already checked, the remaining children are
                                        // still scanned.
                                        break;
                                    }
                                }
                            }
                        }
                        break;
                    case ControlType.Counter:
                        var c = control.ControlInstance as Counter
                            ?? throw ControlCastFailed(dv.Name, control);
                        c.Text = e.NewData.ToString("G", CultureInfo.InvariantCulture);
                        break;
                    case ControlType.StaticText:
                        (control.ControlInstance as TextBlock 
                            ?? throw ControlCastFailed(dv.Name, control)).Text =
                            e.NewData.ToString("G", CultureInfo.InvariantCulture);
                        break;
                    case ControlType.TextBox:
                        (control.ControlInstance as TextBox 
                            ?? throw ControlCastFailed(dv.Name, control)).Text =
                            e.NewData.ToString("G", CultureInfo.InvariantCulture);
                        break;
                }
            }
        }

        /// <summary>
        /// Strings are shown unchanged. Only StaticText and TextBox are updated, so a Counter on a
        /// text DV keeps its old text.
        /// </summary>
        private static void TextUpdateUI(object? sender, DVUpdateEventArgs<string> e)
        {
            IDV2 dv = sender as IDV2 ?? throw new ArgumentNullException(nameof(sender));
            foreach (var control in dv.UIControls)
            {
                switch (control.ControlType)
                {
                    case ControlType.StaticText:
                        (control.ControlInstance as TextBlock 
                            ?? throw ControlCastFailed(dv.Name, control)).Text = e.NewData;
                        break;
                    case ControlType.TextBox:
                        (control.ControlInstance as TextBox 
                            ?? throw ControlCastFailed(dv.Name, control)).Text = e.NewData;
                        break;
                }
            }
        }

        /// <summary>
        /// Same selector handling as FloatSelUpdateUI, with the raw string shown in the text
        /// controls.
        /// </summary>
        private static void TextSelUpdateUI(object? sender, DVUpdateEventArgs<string> e)
        {
            IDV2Selector dv = sender as IDV2Selector ?? throw new ArgumentNullException(nameof(sender));
            foreach (var control in dv.UIControls)
            {
                switch (control.ControlType)
                {
                    case ControlType.ComboBox:
                    case ControlType.RadioBox:
                        {
                            var instance = control.ControlInstance as ComboBox 
                                ?? throw ControlCastFailed(dv.Name, control);
                            int index = dv.GetIndex(control.ControlINIData.Key);
                            if (instance.SelectedIndex != index)
                            {
                                FlexPanel.SetInProgressControls(control);
                                instance.SelectedIndex = index;
                            }
                            break;
                        }
                    case ControlType.ListBox:
                        {
                            var instance = control.ControlInstance as ListBox 
                                ?? throw ControlCastFailed(dv.Name, control);
                            int index = dv.GetIndex(control.ControlINIData.Key);
                            if (instance.SelectedIndex != index)
                            {
                                FlexPanel.SetInProgressControls(control);
                                instance.SelectedIndex = index;
                            }
                            break;
                        }
                    case ControlType.RadioButton:
                        // If base is group box, hook into the stackpanel. If base is stackpanel, we're already there.
                        StackPanel sp = control.ControlInstance is GroupBox gb
                            ? (StackPanel)gb.Content
                            : control.ControlInstance is StackPanel
                                ? (StackPanel)control.ControlInstance
                                : throw ControlCastFailed(dv.Name, control);
                        int rbIndex = dv.GetIndex(control.ControlINIData.Key);
                        foreach (var child in sp.Children)
                        {
                            if (child is RadioButton rb)
                            {
                                if (rb.Tag is RadioButtonLookup rbTag && rbTag.Index == rbIndex)
                                {
                                    if (!rb.IsChecked.GetValueOrDefault())
                                    {
                                        FlexPanel.SetInProgressControls(control);
                                        rb.IsChecked = true;
                                        break;
                                    }
                                }
                            }
                        }
                        break;
                    case ControlType.StaticText:
                        (control.ControlInstance as TextBlock 
                            ?? throw ControlCastFailed(dv.Name, control)).Text = e.NewData;
                        break;
                    case ControlType.TextBox:
                        (control.ControlInstance as TextBox 
                            ?? throw ControlCastFailed(dv.Name, control)).Text = e.NewData;
                        break;
                }
            }
        }

        /// <summary>
        /// Handler method to attach to an IDV2 class' <see cref="IDV2.AfterValueUpdateUI"/> event.
        /// Updates the appropriate UI controls attached to the dv.
        /// </summary>
        private static void FractionUpdateUI(object? sender, DVUpdateEventArgs<object> e)
        {
            // Null is rejected before any control is touched. numerator and denominator are read
            // off the Python Fraction through dynamic binding. Python keeps fractions reduced, so
            // Fraction(6, 8) shows as "3/4" and Fraction(2) as "2/1".
            if (e.NewData == null)
                throw new ArgumentNullException(nameof(e));
            IDV2 dv = sender as IDV2 ?? throw new ArgumentNullException(nameof(sender));
            foreach (var control in dv.UIControls)
            {
                switch (control.ControlType)
                {
                    case ControlType.StaticText:
                        TextBlock stText = control.ControlInstance as TextBlock 
                            ?? throw ControlCastFailed(dv.Name, control);
                        stText.Text = $"{((dynamic)e.NewData).numerator}/{((dynamic)e.NewData).denominator}";
                        break;
                    case ControlType.TextBox:
                        TextBox tb = control.ControlInstance as TextBox 
                            ?? throw ControlCastFailed(dv.Name, control);
                        tb.Text = $"{((dynamic)e.NewData).numerator}/{((dynamic)e.NewData).denominator}";
                        break;
                }
            }
        }

        /// <summary>
        /// Handler method to attach to an IDV2Selector class' <see cref="IDV2.AfterValueUpdateUI"/> event.
        /// Updates the appropriate UI controls attached to the dv.
        /// </summary>
        private static void FractionSelUpdateUI(object? sender, DVUpdateEventArgs<object> e)
        {
            if (e.NewData == null)
                throw new ArgumentNullException(nameof(e));
            // Same rule as FractionUpdateUI: null throws before any control is touched.
            IDV2Selector dv = sender as IDV2Selector ?? throw new ArgumentNullException(nameof(sender));
            foreach (var control in dv.UIControls)
            {
                switch (control.ControlType)
                {
                    case ControlType.ComboBox:
                    case ControlType.RadioBox:
                        {
                            var instance = control.ControlInstance as ComboBox 
                                ?? throw ControlCastFailed(dv.Name, control);
                            int index = dv.GetIndex(control.ControlINIData.Key);
                            if (instance.SelectedIndex != index)
                            {
                                FlexPanel.SetInProgressControls(control);
                                instance.SelectedIndex = index;
                            }
                            break;
                        }
                    case ControlType.ListBox:
                        {
                            var instance = control.ControlInstance as ListBox 
                                ?? throw ControlCastFailed(dv.Name, control);
                            int index = dv.GetIndex(control.ControlINIData.Key);
                            if (instance.SelectedIndex != index)
                            {
                                FlexPanel.SetInProgressControls(control);
                                instance.SelectedIndex = index;
                            }
                            break;
                        }
                    case ControlType.RadioButton:
                        // If base is group box, hook into the stackpanel. If base is stackpanel, we're already there.
                        StackPanel sp = control.ControlInstance is GroupBox gb
                            ? (StackPanel)gb.Content
                            : control.ControlInstance is StackPanel
                                ? (StackPanel)control.ControlInstance
                                : throw ControlCastFailed(dv.Name, control);
                        int rbIndex = dv.GetIndex(control.ControlINIData.Key);
                        foreach (var child in sp.Children)
                        {
                            if (child is RadioButton rb)
                            {
                                if (rb.Tag is RadioButtonLookup rbTag && rbTag.Index == rbIndex)
                                {
                                    if (!rb.IsChecked.GetValueOrDefault())
                                    {
                                        FlexPanel.SetInProgressControls(control);
                                        rb.IsChecked = true;
                                        break;
                                    }
                                }
                            }
                        }
                        break;
                    case ControlType.StaticText:
                        TextBlock tb = control.ControlInstance as TextBlock 
                            ?? throw ControlCastFailed(dv.Name, control);
                        tb.Text = $"{((dynamic)e.NewData).numerator}/{((dynamic)e.NewData).denominator}";
                        break;
                    case ControlType.TextBox:
                        TextBox tbx = control.ControlInstance as TextBox 
                            ?? throw ControlCastFailed(dv.Name, control);
                        tbx.Text = $"{((dynamic)e.NewData).numerator}/{((dynamic)e.NewData).denominator}";
                        break;
                }
            }
        }

        #endregion

        #region DV Factory Methods

        #region IntVar

        /// <summary>
        /// Factory method to create <see cref="IntegerVariable{T}"/>, complete with all event hook-ups.
        /// </summary>
        internal static IntegerVariable<T> NewInt<T>(Device device, NumericVariableData<T> data) where T : struct, IBinaryInteger<T>
        {
            // The three delegates are kept in locals so the self-destruct callback removes exactly
            // the handlers attached below.
            EventHandler<DVUpdateEventArgs<T>> bvu = ClampCheck;
            EventHandler<DVUpdateEventArgs<T>> avu = Synchronize;
            EventHandler<DVUpdateEventArgs<T>> avuu = IntUpdateUI;

            IntegerVariable<T> iv = new(device, dv =>
            {
                dv.BeforeValueUpdate -= bvu;
                dv.AfterValueUpdate -= avu;
                dv.AfterValueUpdateUI -= avuu;
            }, data);

            // Handlers are attached only after construction, so nothing set inside the constructor
            // is clamped, synchronized or shown.
            iv.BeforeValueUpdate += bvu;
            iv.AfterValueUpdate += avu;
            iv.AfterValueUpdateUI += avuu;

            return iv;
        }
        #endregion

        #region IntSel
        /// <summary>
        /// Factory method to create <see cref="IntegerSelectorVariable{T}"/>, complete with all event hook-ups.
        /// </summary>
        internal static IntegerSelectorVariable<T> NewIntSel<T>(Device device, NumericSelectorVariableData<T> data)
            where T : struct, IBinaryInteger<T>
        {
            EventHandler<DVUpdateEventArgs<T>> bvu = ClampCheck;
            EventHandler<DVUpdateEventArgs<T>> avu = Synchronize;
            EventHandler<DVUpdateEventArgs<T>> avuu = IntSelUpdateUI;

            IntegerSelectorVariable<T> isv = new(device, dv =>
            {
                dv.BeforeValueUpdate -= bvu;
                dv.AfterValueUpdate -= avu;
                dv.AfterValueUpdateUI -= avuu;
            }, data);

            isv.BeforeValueUpdate += bvu;
            isv.AfterValueUpdate += avu;
            isv.AfterValueUpdateUI += avuu;

            return isv;
        }
        #endregion

        #region FloatVar

        /// <summary>
        /// Factory method to create <see cref="FloatVariable{T}"/>, complete with all event hook-ups.
        /// </summary>
        internal static FloatVariable<T> NewFloat<T>(Device device, NumericVariableData<T> data)
            where T : struct, IBinaryFloatingPointIeee754<T>
        {
            EventHandler<DVUpdateEventArgs<T>> bvu = ClampCheck;
            EventHandler<DVUpdateEventArgs<T>> avu = Synchronize;
            EventHandler<DVUpdateEventArgs<T>> avuu = FloatUpdateUI;

            FloatVariable<T> fv = new(device, dv =>
            {
                dv.BeforeValueUpdate -= bvu;
                dv.AfterValueUpdate -= avu;
                dv.AfterValueUpdateUI -= avuu;
            }, data);

            fv.BeforeValueUpdate += bvu;
            fv.AfterValueUpdate += avu;
            fv.AfterValueUpdateUI += avuu;

            return fv;
        }
        #endregion

        #region FloatSel

        /// <summary>
        /// Factory method to create <see cref="FloatSelectorVariable{T}"/>, complete with all event hook-ups.
        /// </summary>
        internal static FloatSelectorVariable<T> NewFloatSel<T>(Device device, NumericSelectorVariableData<T> data)
            where T : struct, IBinaryFloatingPointIeee754<T>
        {
            EventHandler<DVUpdateEventArgs<T>> bvu = ClampCheck;
            EventHandler<DVUpdateEventArgs<T>> avu = Synchronize;
            EventHandler<DVUpdateEventArgs<T>> avuu = FloatSelUpdateUI;

            FloatSelectorVariable<T> fsv = new(device, dv =>
            {
                dv.BeforeValueUpdate -= bvu;
                dv.AfterValueUpdate -= avu;
                dv.AfterValueUpdateUI -= avuu;
            }, data);

            fsv.BeforeValueUpdate += bvu;
            fsv.AfterValueUpdate += avu;
            fsv.AfterValueUpdateUI += avuu;

            return fsv;
        }
        #endregion

        #region StrVar

        /// <summary>
        /// Factory method to create <see cref="TextVariable"/>, complete with all event hook-ups.
        /// </summary>
        internal static TextVariable NewText(Device device, VariableData data)
        {
            EventHandler<DVUpdateEventArgs<string>> bvu = StringCheck;
            EventHandler<DVUpdateEventArgs<string>> avu = Synchronize;
            EventHandler<DVUpdateEventArgs<string>> avuu = TextUpdateUI;

            TextVariable tv = new(device, dv =>
            {
                dv.BeforeValueUpdate -= bvu;
                dv.AfterValueUpdate -= avu;
                dv.AfterValueUpdateUI -= avuu;
            }, data)
            {
                // The initializer runs before the handlers are attached. This initial empty string
                // therefore bypasses StringCheck, Synchronize and the UI update.
                Value = ""
            };

            tv.BeforeValueUpdate += bvu;
            tv.AfterValueUpdate += avu;
            tv.AfterValueUpdateUI += avuu;

            return tv;
        }
        #endregion

        #region StrSel

        /// <summary>
        /// Factory method to create <see cref="TextSelectorVariable"/>, complete with all event hook-ups.
        /// </summary>
        internal static TextSelectorVariable NewTextSel(Device device, SelectorVariableData<string> data)
        {
            EventHandler<DVUpdateEventArgs<string>> bvu = StringCheck;
            EventHandler<DVUpdateEventArgs<string>> avu = Synchronize;
            EventHandler<DVUpdateEventArgs<string>> avuu = TextSelUpdateUI;

            TextSelectorVariable tsv = new(device, dv =>
            {
                dv.BeforeValueUpdate -= bvu;
                dv.AfterValueUpdate -= avu;
                dv.AfterValueUpdateUI -= avuu;
            }, data)
            {
                // As in NewText, this initial value is set before any handler is attached.
                Value = ""
            };

            tsv.BeforeValueUpdate += bvu;
            tsv.AfterValueUpdate += avu;
            tsv.AfterValueUpdateUI += avuu;

            return tsv;
        }
        #endregion


        #region DecFrac
        /// <summary>
        /// Factory method to create <see cref="FractionVariable"/>, complete with all event hook-ups.
        /// </summary>
        internal static FractionVariable NewFraction(Device device, VariableData data)
        {
            EventHandler<DVUpdateEventArgs<object>> bvu = FractionCheck;
            EventHandler<DVUpdateEventArgs<object>> avu = Synchronize;
            EventHandler<DVUpdateEventArgs<object>> avuu = FractionUpdateUI;

            FractionVariable fv = new(device, dv =>
            {
                dv.BeforeValueUpdate -= bvu;
                dv.AfterValueUpdate -= avu;
                dv.AfterValueUpdateUI -= avuu;
            }, data)
            {
                // The initial 0/1 is assigned before FractionCheck is attached, so it is neither
                // validated nor marked for a python update.
                Value = IronPythonManager.AsFraction(device, 0, 1)
            };

            fv.BeforeValueUpdate += bvu;
            fv.AfterValueUpdate += avu;
            fv.AfterValueUpdateUI += avuu;

            return fv;
        }
        #endregion

        #region DecFracSel
        /// <summary>
        /// Factory method to create <see cref="FractionSelectorVariable"/>, complete with all event hook-ups.
        /// </summary>
        internal static FractionSelectorVariable NewFractionSel(Device device, SelectorVariableData<(BigInteger numerator, BigInteger denominator)> data)
        {
            // The selector items are (numerator, denominator) BigInteger pairs, while Value holds
            // a Python Fraction object, which is why the handlers use object.
            EventHandler<DVUpdateEventArgs<object>> bvu = FractionCheck;
            EventHandler<DVUpdateEventArgs<object>> avu = Synchronize;
            EventHandler<DVUpdateEventArgs<object>> avuu = FractionSelUpdateUI;

            FractionSelectorVariable fsv = new(device, dv =>
            {
                dv.BeforeValueUpdate -= bvu;
                dv.AfterValueUpdate -= avu;
                dv.AfterValueUpdateUI -= avuu;
            }, data)
            {
                Value = IronPythonManager.AsFraction(device, 0, 1)
            };

            fsv.BeforeValueUpdate += bvu;
            fsv.AfterValueUpdate += avu;
            fsv.AfterValueUpdateUI += avuu;

            return fsv;
        }
        #endregion
        #region Field
        /// <summary>
        /// Factory method to create <see cref="Field"/>, complete with all event hook-ups.
        /// </summary>
        internal static Field NewField(Device device, NumericVariableData<ulong> data, SpanMapping mapping,
            AccessPolicy policy, string[] aliases)
        {
            EventHandler<DVUpdateEventArgs<ulong>> bvu = ClampCheck;
            // Fields use SynchronizeField, which adds regmap-lock gating and register writes to
            // the usual python and UI marking.
            EventHandler<DVUpdateEventArgs<ulong>> avu = SynchronizeField;
            // ulong satisfies IBinaryInteger, so fields share the integer UI path, CheckBox
            // support included.
            EventHandler<DVUpdateEventArgs<ulong>> avuu = IntUpdateUI;

            Field f = new(device, dv =>
            {
                dv.BeforeValueUpdate -= bvu;
                dv.AfterValueUpdate -= avu;
                dv.AfterValueUpdateUI -= avuu;
            }, data, mapping, policy, aliases);

            f.BeforeValueUpdate += bvu;
            f.AfterValueUpdate += avu;
            f.AfterValueUpdateUI += avuu;

            return f;
        }
        #endregion


        #region FieldSel

        /// <summary>
        /// Factory method to create <see cref="FieldSelector"/>, complete with all event hook-ups.
        /// </summary>
        internal static FieldSelector NewFieldSel(Device device, NumericSelectorVariableData<ulong> data, SpanMapping mapping,
            AccessPolicy policy, string[] aliases)
        {
            EventHandler<DVUpdateEventArgs<ulong>> bvu = ClampCheck;
            EventHandler<DVUpdateEventArgs<ulong>> avu = SynchronizeField;
            // Same wiring as NewField, with selector UI updates.
            EventHandler<DVUpdateEventArgs<ulong>> avuu = IntSelUpdateUI;

            FieldSelector f = new(device, dv =>
            {
                dv.BeforeValueUpdate -= bvu;
                dv.AfterValueUpdate -= avu;
                dv.AfterValueUpdateUI -= avuu;
            }, data, mapping, policy, aliases);

            f.BeforeValueUpdate += bvu;
            f.AfterValueUpdate += avu;
            f.AfterValueUpdateUI += avuu;

            return f;
        }
        #endregion


        #endregion

    }
}
