/*
 * Provides a numeric entry field: a text box with increase and decrease buttons, tied to a numeric
 * data value held in Tag. Tag holds either an IDV2Numeric or a FieldViewModel whose Field is one.
 * Button clicks, plain Enter and losing focus all commit text through NumericParse while holding
 * StateMachine.UILock. The parse and PythonUpdate run on a worker thread, and PythonUpdateUI runs
 * afterwards. The _state field tracks one editing session. It is created on focus or mouse down,
 * holds the text the session started with, drives the normal, edit and error visuals, and is
 * cleared when focus is lost.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Pages;

/// <summary>
/// Counter
/// </summary>
public partial class Counter : UserControl
{
    /// <summary>
    /// Setting Text copies the new value into the inner text box.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(Counter), new FrameworkPropertyMetadata(OnSomeTextPropertyChanged));

    /// <summary>
    /// Defaults to false. Read-only also disables both buttons.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(Counter), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, Counter_IsReadOnlyChanged));
    /// <summary>
    /// Null whenever no editing session is active. Keyboard and focus handlers return early in that
    /// case.
    /// </summary>
    private TextBoxState? _state;


    public Counter()
    {
        InitializeComponent();
    }

    private static void Counter_IsReadOnlyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not Counter counter)
            return;

        bool isReadOnly = (bool)e.NewValue;
        counter.TextBoxValue.IsReadOnly = isReadOnly;
        counter.Increase.IsEnabled = !isReadOnly;
        counter.Decrease.IsEnabled = !isReadOnly;
    }

    public TextBox TextBox
        => TextBoxValue;
    private static void OnSomeTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is Counter control)
        {
            control.TextBoxValue.Text = (string)e.NewValue;
        }
    }

    public string Text
    {
        get { return (string)GetValue(TextProperty); }
        set { SetValue(TextProperty, value); }
    }

    public bool IsReadOnly
    {
        get { return (bool)GetValue(IsReadOnlyProperty); }
        set { SetValue(IsReadOnlyProperty, value); }
    }

    #region Events

    private async void Increase_Click(object sender, RoutedEventArgs e)
    {
        using (await StateMachine.UILock.LockAsync())
        {
            // If Tag is not an IDV2Numeric, the cast to FieldViewModel throws for any other type.
            IDV2Numeric dv = Tag as IDV2Numeric ?? ((FieldViewModel)Tag).Field;

            // The text is read on the UI thread before Task.Run, because WPF controls can only be
            // used from the thread that owns them.
            string text = TextBoxValue.Text;
            bool success = false;
            // The parse and PythonUpdate run off the UI thread. After the await, the handler
            // continues on the UI thread for PythonUpdateUI.
            await Task.Run(async () =>
            {
                success = dv.NumericParse(text, NumericParseAction.Increment);
                if (success)
                {
                    await dv.Device.PythonUpdate();
                }
            });
            if (success)
            {
                await dv.Device.PythonUpdateUI();
            }
        }
    }

    private async void Decrease_Click(object sender, RoutedEventArgs e)
    {
        using (await StateMachine.UILock.LockAsync())
        {
            // Same flow as Increase_Click, using Decrement.
            IDV2Numeric dv = Tag as IDV2Numeric ?? ((FieldViewModel)Tag).Field;

            string text = TextBoxValue.Text;
            bool success = false;
            await Task.Run(async () =>
            {
                success = dv.NumericParse(text, NumericParseAction.Decrement);
                if (success)
                {
                    await dv.Device.PythonUpdate();
                }
            });
            if (success)
            {
                await dv.Device.PythonUpdateUI();
            }
        }
    }

    // Raised when user presses a key while the textbox has focus.
    private async void TextBoxValue_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Ignore if we're busy loading a profile
        if (StateMachine.ProfileLoading)
        {
            return;
        }

        if (_state == null)
        {
            return;
        }

        System.Windows.Input.ModifierKeys modifiers = System.Windows.Input.Keyboard.Modifiers;
        // Only Enter with no Ctrl, Shift or Alt commits the text.
        if (e.Key != System.Windows.Input.Key.Enter || modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control)
            || modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift) || modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt))
        {
            return;
        }

        IDV2Numeric dv = Tag as IDV2Numeric ?? ((FieldViewModel)Tag).Field;
        string text = TextBoxValue.Text;
        TextBoxState state = _state;
        // A new session starts from the committed text, so later typing is compared against it and
        // not against the older value.
        _state = new TextBoxState(text);

        await PushTextBoxUpdate(dv, state, text);
    }

    // Raised when the control loses focus (and finishes any LostFocus animation)
    private async void TextBoxValue_LostFocus(object sender, RoutedEventArgs e)
    {
        // Ignore if we're busy loading a profile
        if (StateMachine.ProfileLoading)
        {
            return;
        }

        if (_state == null)
        {
            return;
        }

        IDV2Numeric dv = Tag as IDV2Numeric ?? ((FieldViewModel)Tag).Field;
        string text = TextBoxValue.Text;
        TextBoxState state = _state;
        // Clearing _state ends the session. PushTextBoxUpdate checks _state to tell whether
        // editing has resumed since.
        _state = null;

        // If the text is unchanged but invalid, for example it was already invalid on entry, the
        // serialized value is restored.
        if (text != state.InitialTextboxText)
        {
            await PushTextBoxUpdate(dv, state, text);
        }
        else if (!dv.NumericValidate(text))
        {
            TextBoxValue.Text = dv.Serialize();
            state.SetNormalState(TextBoxValue);
        }
    }

    private void TextBoxValue_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // ??= keeps an existing session, so a click inside a box that already has focus does not
        // reset the initial text.
        _state ??= new TextBoxState(TextBoxValue.Text);
    }

    // Raised when the user uses the tab key to enter the textbox
    private void TextBoxValue_GotFocus(object sender, RoutedEventArgs e)
    {
        _state ??= new TextBoxState(TextBoxValue.Text);
    }

    // Raised when the user types something into the textbox
    private void TextBoxValue_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Ignore if we don't have focus, or if we're busy loading a profile
        if (_state == null || StateMachine.ProfileLoading || !App.IsLoaded)
        {
            return;
        }

        // Set textbox to the Edit state if the new text doesn't match the initial text
        if (_state.InitialTextboxText != TextBoxValue.Text)
        {
            // Typing away from the initial text shows the edit state, and typing back to it
            // restores the normal state.
            _state.SetEditState(TextBoxValue);
        }
        else
        {
            _state.SetNormalState(TextBoxValue);
        }
    }

    private async Task PushTextBoxUpdate(IDV2Numeric dv, TextBoxState state, string text)
    {
        using (await StateMachine.UILock.LockAsync())
        {
            bool parseSucceeded = false;
            await Task.Run(async () =>
            {
                // NumericParse with None parses the text as typed, with no step applied.
                parseSucceeded = dv.NumericParse(text, NumericParseAction.None);
                if (parseSucceeded)
                {
                    // This runs inside Task.Run, so the visual change must go back to the UI
                    // thread through the dispatcher.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        state.SetNormalState(TextBoxValue);
                    });
                    await dv.Device.PythonUpdate();
                }
            });

            if (parseSucceeded)
            {
                await dv.Device.PythonUpdateUI();
                // A non-null _state means editing continues, as after Enter. The box is then
                // rewritten with the serialized value when the two differ.
                if (_state != null)
                {
                    string t = dv.Serialize();
                    if (TextBoxValue.Text != t)
                    {
                        TextBoxValue.Text = t;
                    }
                }
            }
            else if (Keyboard.FocusedElement == TextBoxValue)
            {
                // The parse failed and the box still has focus, so the user is shown the error
                // instead of having their text reverted.
                if (_state != null)
                {
                    // The old session's visuals are reset before the current session's state is
                    // applied.
                    state.SetNormalState(TextBoxValue);
                    if (TextBoxValue.Text == text)
                    {
                        // Only set the textbox to Error if user hasn't continued to edit the textbox.
                        _state.SetErrorState(TextBoxValue);
                    }
                    else
                    {
                        _state.SetEditState(TextBoxValue);
                    }
                }
                else
                {
                    // Focus returned after LostFocus cleared _state, so the earlier session is
                    // reinstated.
                    _state = state;
                    if (TextBoxValue.Text == text)
                    {
                        // Only set the textbox to Error if user hasn't continued to edit the textbox.
                        state.SetErrorState(TextBoxValue);
                    }
                    else
                    {
                        state.SetEditState(TextBoxValue);
                    }
                }
            }
            else
            {
                // The parse failed and focus is elsewhere, so the text reverts to the stored
                // value.
                TextBoxValue.Text = dv.Serialize();
                state.SetNormalState(TextBoxValue);
            }
        }
    }
    #endregion
}
