/*
 * Shows one device's register map as a searchable list and lets the user read, write, import and
 * export registers or single fields. Construction builds one RegisterViewModel per display address
 * and installs a filter on the list's default view, which the search box refreshes. Each device
 * action takes StateMachine.UILock, runs the InternalAPI call on a pool thread, refreshes the UI
 * through the dispatcher and reports any exception through ErrorHandling. Selection decides which
 * register feeds the bit view, field details and value textbox. Dispose undoes the registry entry,
 * the filter and the per-register subscriptions.
 */
using API;
using Microsoft.Win32;
using Pages.DelayedEvent;
using Pages.Logging;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Pages
{
    public partial class RawRegisters : UserControl, IDisposable
    {
        /// <summary>
        /// One page per device, filled by CreateRawRegistersPageForDevice and emptied by Dispose;
        /// assigning for a device that already has a page replaces the entry.
        /// </summary>
        internal static readonly Dictionary<Device, RawRegisters> Pages = new();
        /// <summary>
        /// Read by UserControl_MouseEnter, which fires it only when a handler is attached.
        /// </summary>
        internal static EventHandler? OnUpdateDescription;

        /// <summary>
        /// Used as the key into Pages and as the target of every InternalAPI call, so it must stay
        /// set until Dispose has removed the page.
        /// </summary>
        private Device ParentDevice;
        private bool _disposed;

        public RawRegisters(Device device)
        {
            InitializeComponent();
            this.ParentDevice = device;
            // WPF element names must be valid identifiers, so hyphens in the device name become
            // underscores; for example a device named "A-1" yields "A_1___RAWREGISTERS__".
            this.Name = $"{device.Name.Replace('-', '_')}___RAWREGISTERS__";
            NameAddrValListView.ItemsSource = MakeRegisterViewModels();
            // The filter is placed on the shared default view, so SearchBox_TextChanged only has
            // to refresh that view to re-run it.
            CollectionViewSource.GetDefaultView(NameAddrValListView.ItemsSource).Filter = RegisterAndFieldFilter;
        }

        /// <summary>
        /// This method forces a re-measure and re-arrange of the new page content without haivng to first switch through other pages and find it again.
        /// </summary>
        internal void Bake()
        {
            // Find sizes
            Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));

            // Arrange
            Grid parent = (Grid)Parent;

            // The cast assumes the page sits in a Grid with at least three columns; the width
            // comes from the third column and the height from the whole grid.
            Arrange(new System.Windows.Rect(new System.Windows.Size(parent.ColumnDefinitions[2].ActualWidth, parent.ActualHeight)));
        }

        public static void CreateRawRegistersPageForDevice(Device device)
        { //We're going to do this synchronously, that prevents loading the GUI till we're done making it, is that what we want?
            RawRegisters.Pages[device] = new RawRegisters(device);
        }

        /// <summary>
        /// Builds the list in the order of AllDisplayAddressesInOrder, one view model per address.
        /// </summary>
        private ObservableCollection<RegisterViewModel> MakeRegisterViewModels()
        {
            var vms = new ObservableCollection<RegisterViewModel>();

            var RegMap = ParentDevice.RegMap;

            foreach (var address in RegMap.AllDisplayAddressesInOrder)
            {
                RegisterViewModel vm = new(RegMap, RegMap.Registers[address]);
                // Lets a register's data change refresh the value textbox, while that register is
                // selected, through OnSelectedRegisterUpdate.
                vm.SelectedRegisterUpdate += OnSelectedRegisterUpdate;

                vms.Add(vm);
            }

            return vms;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            CollectionViewSource.GetDefaultView(NameAddrValListView.ItemsSource).Refresh();
        }

        /// <summary>
        /// An empty search shows every register; otherwise a register is kept if its name, any
        /// field name or any field alias contains the text, ignoring case.
        /// </summary>
        private bool RegisterAndFieldFilter(object item)
        {
            var filter = SearchBox.Text;
            if (string.IsNullOrEmpty(filter))
                return true;

            RegisterViewModel rvm = (RegisterViewModel)item;

            // Name is "R" followed by the decimal address, so typing "r1" keeps R1, R10, R12 and
            // so on.
            if (rvm.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                return true;

            foreach (var field in rvm.Fields)
            {
                if (field.FieldName.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    return true;

                foreach (var alias in field.Aliases)
                {
                    if (alias.Contains(filter, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// With nothing selected, only a warning is logged and the device is not touched.
        /// </summary>
        private async void ReadButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (NameAddrValListView.SelectedItem is not RegisterViewModel rvm)
            {
                ActivityLog.LogMessage("No register is selected.", LogLevel.Warning);
                return;
            }

            // Holding the UI lock until the background task completes makes this action wait for,
            // and block, every other action that takes the same lock.
            using (await StateMachine.UILock.LockAsync())
            {
                // The device call runs off the UI thread so the window stays responsive while
                // registers are read.
                await Task.Run(async () =>
                {
                    try
                    {
                        InternalAPI.ReadRegister(ParentDevice, rvm.Address);
                        // The UI refresh has to be marshalled back to the dispatcher because this
                        // code runs on a pool thread.
                        await Dispatcher.InvokeAsync(ParentDevice.PythonUpdateUI);
                    }
                    catch (Exception exc)
                    {
                        // Exceptions are caught inside the task and reported with code 5000 and a
                        // description of the button, so none escape the async void handler.
                        ErrorHandling.RaiseError(5000, "Read Register button on Raw Registers page", exc);
                    }
                });
            }
        }

        private async void WriteButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (NameAddrValListView.SelectedItem is not RegisterViewModel rvm)
            {
                ActivityLog.LogMessage("No register is selected.", LogLevel.Warning);
                return;
            }

            using (await StateMachine.UILock.LockAsync())
            {
                await Task.Run(() =>
                {
                    try
                    {
                        InternalAPI.WriteRegister(ParentDevice, rvm.Address);
                    }
                    catch (Exception exc)
                    {
                        ErrorHandling.RaiseError(5000, "Write Register button on Raw Registers page", exc);
                    }
                });
            }
        }

        private async void ReadAllButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using (await StateMachine.UILock.LockAsync())
            {
                await Task.Run(async () =>
                {
                    try
                    {
                        // Unlike the single-register read, true is passed here, which the trailing
                        // comment ties to logging.
                        InternalAPI.ReadAllRegisters(ParentDevice, true); // Log the message.
                        await Dispatcher.InvokeAsync(ParentDevice.PythonUpdateUI);
                    }
                    catch (Exception exc)
                    {
                        ErrorHandling.RaiseError(5000, "Read All Registers button on Raw Registers page", exc);
                    }
                });
            }
        }

        private async void WriteAllButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using (await StateMachine.UILock.LockAsync())
            {
                await Task.Run(() =>
                {
                    try
                    {
                        InternalAPI.WriteAllRegisters(ParentDevice);
                    }
                    catch (Exception exc)
                    {
                        ErrorHandling.RaiseError(5000, "Write All Registers button on Raw Registers page", exc);
                    }
                });
            }
        }

        private async void ImportButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenFileDialog dlg;

            // The file dialog is shown while the lock is held, so no other locked action can start
            // while it is open; cancelling returns and releases the lock.
            using (await StateMachine.UILock.LockAsync())
            {
                dlg = new OpenFileDialog()
                {
                    DefaultExt = ".txt",
                    Filter = "Text documents (.txt)|*.txt"
                };

                if (!dlg.ShowDialog().GetValueOrDefault())
                    return;

                await Task.Run(async () =>
                {
                    try
                    {
                        InternalAPI.ImportRegisters(ParentDevice, dlg.FileName, false);
                        await Dispatcher.InvokeAsync(ParentDevice.PythonUpdateUI);
                    }
                    catch (Exception exc)
                    {
                        ErrorHandling.RaiseError(5000, "Import Registers button on Raw Registers page", exc);
                    }
                });
            }
        }

        private async void ExportButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SaveFileDialog dlg;

            using (await StateMachine.UILock.LockAsync())
            {
                // The suggested file name is built from the device name, for example
                // "A-1_HexRegisterValues.txt".
                dlg = new SaveFileDialog()
                {
                    FileName = $"{ParentDevice.Name}_HexRegisterValues",
                    DefaultExt = ".txt",
                    Filter = "Text documents (.txt)|*.txt"
                };

                if (!dlg.ShowDialog().GetValueOrDefault())
                    return;

                await Task.Run(() =>
                {
                    try
                    {
                        InternalAPI.ExportRegisters(ParentDevice, dlg.FileName);
                    }
                    catch (Exception exc)
                    {
                        ErrorHandling.RaiseError(5000, "Export Registers button on Raw Registers page", exc);
                    }
                });
            }
        }

        private static readonly Regex _hexInput = HexInputMatch();

        /// <summary>
        /// Checks only the characters just typed, allowing hex digits and the letter x, so a prefix
        /// can be entered.
        /// </summary>
        [GeneratedRegex(@"^[\da-fA-FxX]+$")]
        private static partial Regex HexInputMatch();

        private static readonly Regex _decInput = DecInputMatch();

        [GeneratedRegex(@"^\d+$")]
        private static partial Regex DecInputMatch();

        private void MapValueTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled rejects the typed text; when neither radio button is checked, every
            // character is accepted.
            if (MapValueAsHex.IsChecked == true)
                e.Handled = !_hexInput.IsMatch(e.Text); // Matches only hex characters.
            else if (MapValueAsDec.IsChecked == true)
                e.Handled = !_decInput.IsMatch(e.Text); // Matches only decimal characters.
        }

        private static readonly Regex _hexContent = HexContentMatch();

        /// <summary>
        /// Group 1 is an optional lowercase "0x" prefix and group 2 is the digits; surrounding
        /// whitespace is allowed, so "  0x1F " gives "1F", which is 31.
        /// </summary>
        [GeneratedRegex(@"^\s*(0x)?([\da-fA-F]+)\s*$")]
        private static partial Regex HexContentMatch();

        private static readonly Regex _decContent = DecContentMatch();

        [GeneratedRegex(@"^\s*(\d+)\s*$")]
        private static partial Regex DecContentMatch();

        /// <summary>
        /// Only Enter with a register selected commits; the typing filter sees single keystrokes,
        /// so the whole text is parsed again here before anything is written.
        /// </summary>
        private async void MapValueTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            if (NameAddrValListView.SelectedItem is not RegisterViewModel r)
                return;

            string text = ((TextBox)sender).Text;
            ulong value;

            if (MapValueAsHex.IsChecked == true)
            {
                Match m = _hexContent.Match(text);
                // A failed match leaves group 2 empty, so TryParse fails and the error is raised;
                // more than sixteen hex digits overflow ulong and fail the same way.
                if (m == null || !ulong.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.HexNumber, null, out value))
                {
                    ErrorHandling.RaiseError(5000, $"Register value text \"{text}\" cannot be parsed as a hexadecimal integer value.");
                    return;
                }
            }
            else
            {
                Match m = _decContent.Match(text);
                // Group 0 is the whole match, including any whitespace, which TryParse's default
                // integer style accepts, so " 42 " gives 42.
                if (m == null || !ulong.TryParse(m.Groups[0].Value, out value))
                {
                    ErrorHandling.RaiseError(5000, $"Register value text \"{text}\" cannot be parsed as a decimal integer value.");
                    return;
                }
            }

            // Parsing happens before the lock is taken, so bad text never blocks other actions.
            using (await StateMachine.UILock.LockAsync())
            {
                await Task.Run(async () =>
                {
                    try
                    {
                        // This overload writes the parsed value, whereas the Write button's call
                        // passes only the address.
                        API.InternalAPI.WriteRegister(ParentDevice, r.Address, value);
                        await Dispatcher.InvokeAsync(ParentDevice.PythonUpdateUI);
                    }
                    catch (Exception ex)
                    {
                        ErrorHandling.RaiseError(5000, $"Register value textbox with text = \"{text}\"", ex);
                    }
                });
            }
        }

        private void MapValueAs_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (NameAddrValListView.SelectedItem is not RegisterViewModel r)
                return;

            SetRegisterValueTextbox_NoUpdateRegisters(r);
        }

        private async void ReadField_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Each Read Field button carries its field in Tag, so one handler serves every row of
            // the field list.
            IMappedField field = (IMappedField)((Button)sender).Tag;

            using (await StateMachine.UILock.LockAsync())
            {
                await Task.Run(async () =>
                {
                    try
                    {
                        InternalAPI.ReadFieldValue(field);
                        await Dispatcher.InvokeAsync(ParentDevice.PythonUpdateUI);
                    }
                    catch (Exception exc)
                    {
                        ErrorHandling.RaiseError(5000, $"Read Field button, field \"{field.Name}\"", exc);
                    }
                });
            }
        }

        private void PageReference_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Page reference buttons carry the ControlMessage to outline in their Tag.
            ControlMessage m = (ControlMessage)((Button)sender).Tag;

            MainWindow.DrawBoundaryBox(ParentDevice, m);
        }

        /// <summary>
        /// Only the selected view model has IsSelected set, and RegisterViewModel raises
        /// SelectedRegisterUpdate only when IsSelected is true, so only the shown register
        /// refreshes the textbox.
        /// </summary>
        private void NameAddrValListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.RemovedItems.Count > 0)
            {
                // With single selection at most one item is removed and one added, so only the
                // first of each is handled.
                var r = e.RemovedItems[0] as RegisterViewModel;
                if (r != null)
                    r.IsSelected = false;
            }

            if (e.AddedItems.Count > 0)
            {
                var r = e.AddedItems[0] as RegisterViewModel;
                if (r != null)
                {
                    // The bit view and field details are rebound to the newly selected register's
                    // lists.
                    BitViewCtrl.ItemsSource = r.Bits;
                    FieldDetails.ItemsSource = r.Fields;
                    r.IsSelected = true;

                    SetRegisterValueTextbox_NoUpdateRegisters(r);
                }
            }
        }

        private void SetRegisterValueTextbox_NoUpdateRegisters(RegisterViewModel r)
        {
            // Hex mode shows ValueText, zero-padded with a "0x" prefix; any other mode shows the
            // raw decimal value.
            if (MapValueAsHex.IsChecked == true)
                MapValue.Text = r.ValueText;
            else
                MapValue.Text = r.Data.ToString();
        }

        /// <summary>
        /// Raised through the dispatcher by RegisterViewModel, so the textbox is set on the UI
        /// thread.
        /// </summary>
        public void OnSelectedRegisterUpdate(object? sender, EventArgs e)
        {
            if (sender is RegisterViewModel r)
                SetRegisterValueTextbox_NoUpdateRegisters(r);
        }

        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            // The description update is deferred by 250 through DelayedEventManager rather than
            // raised at once.
            if (OnUpdateDescription != null)
                DelayedEventManager.DelayEvent(() => OnUpdateDescription.Invoke(sender, e), 250);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing after the first.
            if (_disposed)
                return;

            if (disposing)
            {
                // Removal uses ParentDevice as the key, so it must happen before the field is
                // cleared below.
                RawRegisters.Pages.Remove(ParentDevice);
                // Clearing the filter stops the default view from calling back into this page.
                CollectionViewSource.GetDefaultView(NameAddrValListView.ItemsSource).Filter = null;
                ParentDevice = null;

                // Each view model unhooks its register events, so registers stop calling into this
                // page's view models.
                foreach (RegisterViewModel vm in NameAddrValListView.ItemsSource)
                    vm.Dispose();

                NameAddrValListView.ItemsSource = null;
            }

            _disposed = true;
        }
    }
}
