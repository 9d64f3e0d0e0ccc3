using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static API.InternalAPI;

namespace Pages;

/// <summary>
/// Interaction logic for USBCommunication.xaml
/// </summary>
public partial class USBCommunication : Window
{
    /// <summary>
    /// Raised around every SelectedIndex change made from code on cmbI2CClockRate, so
    /// cmbI2CClockRate_SelectionChanged returns early and a value shown from a configuration is not
    /// written back to the device.
    /// </summary>
    private bool vetoClockRateChange = false;

    // store last valid addresses
    private string lastI2CAddr = InitializeI2CAddress;
    /// <summary>
    /// Last SPI/SMBus rate known to be in force, in Hz. A typed rate is sent only when its coerced
    /// value differs from this, and an unparsable entry falls back to it.
    /// </summary>
    private uint lastClockRateSPI = 1000000;

    // flag for validity (this is used in code behind to make changes - hence the backing fields, but only if valid)
    private bool isI2CAddrValid = true;
    /// <summary>
    /// These mirror the ToolTip of the matching text box: a null ToolTip means the last filter pass
    /// accepted the text. Window_Closing stores the typed text only while the flag is true.
    /// </summary>
    private bool isSPIClockRateValid = true;


    // this check is duplicate, but is cheap
    [GeneratedRegex(@"^[0-9a-fA-F]+$")]
    private static partial Regex HexNumberRegex();
    /// <summary>
    /// Digits only, so an empty box fails the match and is shown as a violation instead of being
    /// parsed.
    /// </summary>
    [GeneratedRegex(@"^[0-9]+$")]
    private static partial Regex ClockRateSPIRegex();
    /// <summary>
    /// Shared by every dialog instance; the static constructor freezes them before first use.
    /// </summary>
    private static readonly SolidColorBrush bgViolation = new SolidColorBrush(Color.FromArgb(255, 204, 0, 0));
    private static readonly SolidColorBrush bgNotice = new SolidColorBrush(Color.FromArgb(255, 253, 205, 52));
    private static readonly SolidColorBrush bgFine = new SolidColorBrush(Colors.White);

    /// <summary>
    /// Frozen brushes are immutable, so WPF skips change tracking for them and they can be shared
    /// across dialogs and threads.
    /// </summary>
    static USBCommunication()
    {
        // performance
        bgFine.Freeze();
        bgNotice.Freeze();
        bgViolation.Freeze();
    }

    /// <summary>
    /// Set at the end of construction and cleared in Window_Closing, so it is null whenever no
    /// dialog is open.
    /// </summary>
    internal static USBCommunication? Instance = null;

    // Initially configured to 1000000 but stored here so it can be kept between dialogs if not overridden
    private static string InitializeSPIClockRate = "1000000";
    
    // Initially configured to 1 (default index) but stored here so it can be kept between dialogs if not overridden
    private static int InitializeI2CClockRate = 1;

    // Initially configured to 0x64 but stored here so it can be kept between dialogs if not overridden
    private static string InitializeI2CAddress = "64";

    // Initially configured to 60, but stored here so it can be kept between dialogs if not overridden
    private static string InitializeI2CScanStart = "60";

    // Initially configured to 6C, but stored here so it can be kept between dialogs if not overridden
    private static string InitializeI2CScanStop = "6C";


    /// <summary>
    /// Override any initializer stored by static fields for the next USB Com dialog launch
    /// </summary>
    /// <param name="overrideInitialI2CAddress"></param>
    public static void OverrideInitializers(string? overrideInitialSPIClockRate = null,
                                            int? overrideInitialI2CClockRate = null,
                                            string? overrideInitialI2CAddress = null,
                                            string? overrideInitialI2CScanStart = null,
                                            string? overrideInitialI2CScanStop = null)
    {
        // Each argument left null keeps the stored value. The values are read only when the next
        // dialog is constructed, so an open dialog does not change.
        if (overrideInitialSPIClockRate is not null)
        {
            InitializeSPIClockRate = overrideInitialSPIClockRate;
        }

        if (overrideInitialI2CClockRate is not null)
        {
            InitializeI2CClockRate = (int)overrideInitialI2CClockRate;
        }

        if (overrideInitialI2CAddress is not null)
        {
            InitializeI2CAddress = overrideInitialI2CAddress;
        }

        if (overrideInitialI2CScanStart is not null)
        {
            InitializeI2CScanStart = overrideInitialI2CScanStart;
        }

        if (overrideInitialI2CScanStop is not null)
        {
            InitializeI2CScanStop = overrideInitialI2CScanStop;
        }
    }

    private static Device GetDevice(string deviceName = "")
    {
        if (StateMachine.ActiveProfile is null)
        {
            throw new Exception("No profile is active.");
        }

        // An empty name is accepted only when the profile holds at most one device; that device is
        // then taken by position.
        bool noDev = string.IsNullOrEmpty(deviceName);
        if (StateMachine.ActiveProfile.DeviceCount > 1 && noDev)
        {
            throw new Exception("More than one device is present in the profile, but the device argument was not specified.");
        }

        if (noDev)
        {
            return StateMachine.ActiveProfile.Devices[0];
        }

        if (!StateMachine.ActiveProfile.DevicesDictionary.TryGetValue(deviceName, out Device? d))
        {
            throw new Exception($"Device \"{deviceName}\" is not present in the active profile \"{StateMachine.ActiveProfile.Name}\".)");
        }

        return d;
    }

    /// <summary>
    /// Event handler for interface updates made outside this dialog
    /// </summary>
    public void OnInterfaceChanged(object? sender, EventArgs e)
    {
        // The list is built on the raising thread and only the control update is marshalled.
        // Dispatcher.Invoke blocks until the UI thread has run it.
        var interfaces = IOController.ListInterfaces().Where(x => x.IsAvailable || x.IsActive).ToList();
        Dispatcher.Invoke(() => UpdateUSBInterfaces(interfaces));
    }

    /// <summary>
    /// Event handler for protocol updates made outside this dialog
    /// </summary>
    public void OnProtocolChanged(object? sender, IOControllerRoutingEntry rte)
    {
        Dispatcher.Invoke(() => UpdateProtocol(rte));
    }

    /// <summary>
    /// Primary constructor for this dialog.
    /// 
    /// By default initializes state based on overall ICSP state, with defaults:
    ///     USB Interface: *FIRST DEVICE OR SIMULATION* Active
    ///     USB Protocol: *FIRST ENTRY ON PROTOCOL OR CONFIGNAME LIST* Active
    ///     I2C Bus (if I2C-capable): 0x00 / Default Target Address
    ///     Bus Speed (if I2C- or SPI-capable): index 1 for I2C / 1MHz for SPI
    ///     Scan Address Range: 0x60-0x6C (include PMBus span)
    ///
    /// Also preconfigures to default target address for easier updating by the user
    /// 
    /// Register to the IOController's events for InterfaceUpdated and ProtocolUpdated so that updates external to the dialog
    /// may be reflected in the state rendered
    /// </summary>
    public USBCommunication()
    {
        Device dev = GetDevice();
        IOControllerRoutingEntry rte = dev.IOConfigs[dev.ActiveIOConfig] ?? throw new NullReferenceException("Should never initialize or update a USBCommunication dialog with no active IOController routing table entry, how did this even happen");

        var connectedInterfaces = IOController.ListInterfaces().Where(x => x.IsAvailable || x.IsActive).ToList();
        // First() throws when no interface reports IsActive, and likewise below when no config
        // matches ActiveIOConfig, so the dialog can only open with an active interface and an
        // active I/O config.
        int initActiveInterfaceIndex = connectedInterfaces.IndexOf(connectedInterfaces.Where(x => x.IsActive).First());

        // Configs are grouped by numeric protocol value, then config name, compared as text; the
        // same list feeds the combo box and the initial index.
        var deviceProtocols = dev.IOConfigs.Values.OrderBy(x => $"{(int)x.Protocol}_{x.ConfigName}").ToList();
        int initActiveIOIndex = deviceProtocols.IndexOf(deviceProtocols.Where(x => x.ConfigName == dev.ActiveIOConfig).First());

        // Every control reference below needs the tree built by InitializeComponent.
        InitializeComponent();

        cmbInterfaces.ItemsSource = connectedInterfaces;
        cmbInterfaces.SelectedIndex = initActiveInterfaceIndex;

        UpdateIdentifyButtonAvailability(connectedInterfaces[initActiveInterfaceIndex]);

        cmbProtocols.ItemsSource = deviceProtocols;
        cmbProtocols.SelectedIndex = initActiveIOIndex;
        // A single config leaves nothing to switch to, so the box is disabled.
        if (deviceProtocols.Count == 1)
        {
            cmbProtocols.IsEnabled = false;
        }

        // Seeded from the statics first; UpdateDisplayedConfigDataForProtocol below may then
        // overwrite the I2C address and the SPI rate with the values of the active config.
        tbSPIClockRate.Text = InitializeSPIClockRate;
        tbI2CAddr.Text = InitializeI2CAddress;
        tbI2CLower.Text = InitializeI2CScanStart;
        tbI2CUpper.Text = InitializeI2CScanStop;

        // clock rate will respond to changes so this is needed to prevent premature firing
        vetoClockRateChange = true;
        cmbI2CClockRate.SelectedIndex = InitializeI2CClockRate;
        vetoClockRateChange = false;

        UpdateDisplayedConfigDataForProtocol(rte);
        SetProtocolSpecificVisibilities(rte.Protocol);

        Instance = this;


        // register for incoming events
        IOController.InterfaceUpdatedEvent += OnInterfaceChanged;
        // IOController is used through its type name, so these are static events; they keep this
        // dialog reachable until Window_Closing removes the handlers.
        IOController.ProtocolUpdatedEvent += OnProtocolChanged;
    }

    private void UpdateIdentifyButtonAvailability(InterfaceConnectedInfo info)
    {
        // Any identify state is reset whenever the interface changes; the Simulation interface
        // cannot identify, so the button is disabled for it.
        btnIdentify.IsChecked = false;
        btnIdentify.IsEnabled = info.InterfaceType != "Simulation";
    }

    /// <summary>
    /// soley here to be invoked by an event handler allowing interface updates outside this dialog window to be dynamically reflected
    /// </summary>
    /// <param name="interfaces"></param>
    public void UpdateUSBInterfaces(List<InterfaceConnectedInfo> interfaces)
    {
        // Same precondition as the constructor: the list must contain an active interface,
        // otherwise First() throws.
        int initActiveInterfaceIndex = interfaces.IndexOf(interfaces.Where(x => x.IsActive).First());

        cmbInterfaces.ItemsSource = interfaces;
        cmbInterfaces.SelectedIndex = initActiveInterfaceIndex;

        cmbInterfaces.Items.Refresh();

        UpdateIdentifyButtonAvailability(interfaces[initActiveInterfaceIndex]);
    }

    /// <summary>
    /// soley here to be invoked by an event handler allowing interface updates outside this dialog window to be dynamically reflected
    /// </summary>
    /// <param name="rte"></param>
    public void UpdateProtocol(IOControllerRoutingEntry rte)
    {
        // If the device's active config already has rte's name, the SelectionChanged handler this
        // triggers does nothing, so no reconfiguration is sent back.
        cmbProtocols.SelectedValue = rte;
        UpdateDisplayedConfigDataForProtocol(rte);
        SetProtocolSpecificVisibilities(rte.Protocol);
    }

    /// <summary>
    /// used by UpdateProtocol for event handler and dialog init to populate fields from active configuration data
    /// </summary>
    private void UpdateDisplayedConfigDataForProtocol(IOControllerRoutingEntry rte)
    {
        if (rte.Protocol == USBIO.IOProtocol.I2C)
        {
            // Shown in hex without prefix: a BusAddress of 100 is displayed as "64".
            tbI2CAddr.Text = rte.BusAddress.ToString("X");
            // CLOCK_RATE holds a combo box index, not a frequency. Only the first comma-separated
            // item is read, so "2,x" selects index 2; a missing or unparsable value leaves the
            // selection as it is.
            if (rte.Configs.Length > 0 &&
                rte.Configs[0].TryGetValue("CLOCK_RATE", out var clockRate) &&
                int.TryParse(clockRate.Trim().Split(',')[0], out int cmbIndex))
            {
                if (cmbIndex != cmbI2CClockRate.SelectedIndex)
                {
                    // only change index when the value doesn't match - user is free to change it and it should only reset back to match the selected configuration
                    // while this value remains decoupled for the user during normal operation (not "loading" or "changing" a config)
                    vetoClockRateChange = true;
                    cmbI2CClockRate.SelectedIndex = cmbIndex;
                    vetoClockRateChange = false;
                }
            }
        }
        else if (rte.Protocol == USBIO.IOProtocol.SPI || rte.Protocol == USBIO.IOProtocol.SMBus)
        {
            // Here the key is CLOCK_RATE_HZ, a rate in Hz, parsed the same way from the first
            // comma-separated item.
            if (rte.Configs.Length > 0 &&
                rte.Configs[0].TryGetValue("CLOCK_RATE_HZ", out var clockRate) &&
                int.TryParse(clockRate.Trim().Split(',')[0], out int val))
            {
                // the rate in force, which a typed rate is compared with
                lastClockRateSPI = (uint)val;
                if (val.ToString() != tbSPIClockRate.Text)
                {
                    tbSPIClockRate.Text = val.ToString();
                    // don't decouple and change index of combobox because it controls the USB clock which is physcially detached.
                }
            }
        }
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        Device dev = GetDevice();

        // store for next dialog start
        InitializeSPIClockRate = isSPIClockRateValid ? tbSPIClockRate.Text : lastClockRateSPI.ToString();

        // store for next dialog start
        InitializeI2CAddress = isI2CAddrValid ? tbI2CAddr.Text : lastI2CAddr;

        // store for next dialog start
        if (tbI2CLower.ToolTip is null)
        {
            // A non-null ToolTip marks the box as invalid, so an invalid scan bound keeps the
            // previously stored one.
            InitializeI2CScanStart = tbI2CLower.Text;
        }

        // store for next dialog start
        if (tbI2CUpper.ToolTip is null)
        {
            InitializeI2CScanStop = tbI2CUpper.Text;
        }

        // store for next dialog start
        InitializeI2CClockRate = cmbI2CClockRate.SelectedIndex;

        // end LLIDENTIFY, if running
        if (btnIdentify.IsChecked == true)
        {
            // Running the click handler sends one more identify dispatch while the button is
            // checked; that handler does not read its sender.
            btnIdentify_Click(null!, new RoutedEventArgs());
        }

        Instance = null;

        // unregister
        IOController.InterfaceUpdatedEvent -= OnInterfaceChanged;
        IOController.ProtocolUpdatedEvent -= OnProtocolChanged;
    }

    /// <summary>
    /// Called via events or internal combobox reconfiguration to set visibility of protocol-dependent controls
    /// 
    /// </summary>
    /// <param name="p"></param>
    private void SetProtocolSpecificVisibilities(USBIO.IOProtocol p)
    {
        // Hidden, unlike Collapsed, keeps the panels' layout space, so the window does not resize
        // when the protocol changes.
        if (p == USBIO.IOProtocol.I2C)
        {
            panelSPI.Visibility = Visibility.Hidden;

            cmbI2CClockRate.Visibility = Visibility.Visible;
            panelI2C.Visibility = Visibility.Visible;
            clockRateGrid.Visibility = Visibility.Visible;
        }
        else if (p == USBIO.IOProtocol.SPI || p == USBIO.IOProtocol.SMBus)
        {
            cmbI2CClockRate.Visibility = Visibility.Hidden;
            panelI2C.Visibility = Visibility.Hidden;

            panelSPI.Visibility = Visibility.Visible;
            clockRateGrid.Visibility = Visibility.Visible;
        }
        else
        {
            // Protocols other than I2C, SPI and SMBus have no clock rate control in this dialog.
            clockRateGrid.Visibility = Visibility.Hidden;

            panelSPI.Visibility = Visibility.Hidden;
            cmbI2CClockRate.Visibility = Visibility.Hidden;
            panelI2C.Visibility = Visibility.Hidden;
        }
    }

    /// <summary>
    /// Coerces clock rate change and updates state to reflect, as needed
    /// </summary>
    /// <param name="rte"></param>
    /// <param name="clockrate"></param>
    /// <returns></returns>
    private (bool dirty, uint uclock) CoerceClockRate(IOControllerRoutingEntry rte, string clockrate)
    {
        uint uclock;
        // NumberStyles.None accepts digits only: no sign, spaces or separators. A value above
        // uint.MaxValue such as "5000000000" fails and falls back to lastClockRateSPI.
        if (!uint.TryParse(clockrate, NumberStyles.None, CultureInfo.InvariantCulture, out uclock))
        {
            uclock = lastClockRateSPI;
        }
        // Without an interface (CI null) the rate passes through uncoerced.
        uint coerced = rte.CI?.CoerceClockRate(rte.Protocol, uclock) ?? uclock;
        bool dirty = coerced != uclock;

        // coercions highlight/tooltip
        if (dirty)
        {
            // The box is rewritten with the coerced value and marked as a notice rather than a
            // violation, because the coerced rate is still applied.
            tbSPIClockRate.Text = coerced.ToString();
            tbSPIClockRate.Background = bgNotice;
            tbSPIClockRate.ToolTip = $"Interface coerced clock rate from {uclock} to {coerced}";
        }
        else
        {
            tbSPIClockRate.Background = bgFine;
            tbSPIClockRate.ToolTip = null;
        }

        return (dirty, coerced);
    }

    /// <summary>
    /// Updates device configuration and dialog behavior
    /// </summary>
    /// <param name="d"></param>
    /// <param name="p"></param>
    /// <param name="clockRate"></param>
    private void UpdateClockRate(Device d, USBIO.IOProtocol p, uint clockRate)
    {
        bool i2c = p == USBIO.IOProtocol.I2C;
        // For I2C the value is the clock rate combo box index, stored under CLOCK_RATE; other
        // protocols store a rate in Hz under CLOCK_RATE_HZ.
        string clockRateKey = i2c ? "CLOCK_RATE" : "CLOCK_RATE_HZ";

        Dictionary<string, string> config = new()
        {
            [clockRateKey] = clockRate.ToString()
        };

        try
        {
            IOController.UpdateConfiguration(d, config);
            // Updated only after UpdateConfiguration returned, so a failed update leaves the old
            // rate as the comparison point.
            lastClockRateSPI = clockRate;
        }
        catch (Exception ex)
        {
            // Failures are reported, not rethrown, since this runs from UI event handlers.
            ErrorHandling.RaiseError(4008, ex.Message, ex);
        }
    }

    private void txtI2CAddr_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        TextBox? tb = sender as TextBox;
        if (tb is not null)
        {
            // Taking focus on the first click lets GotFocus select the whole text for replacement.
            if (!tb.IsKeyboardFocusWithin)
            {
                tb.Focus();
            }
        }
    }

    private void txtI2CAddr_GotFocus(object sender, RoutedEventArgs e)
    {
        TextBox? tb = sender as TextBox;
        if (tb is not null)
        {
            tb.SelectAll();
        }
    }


    private void txtI2CAddr_LostFocus(object sender, RoutedEventArgs e)
    {
        // force a last update of coercions - this isn't an exact duplicate since the KeyDown event is not triggered for losing focus events
        txtI2CAddrFilter_KeyDown(sender, null);

        TextBox tb = (TextBox)sender;
        isI2CAddrValid = (tb.ToolTip is null);

        if (isI2CAddrValid)
        {
            uint addr = Convert.ToUInt32(tb.Text, 0x10);// detail: assumed to be valid due to check upon lost focus
            IOControllerRoutingEntry rte = (IOControllerRoutingEntry)cmbProtocols.SelectedItem;
            // An address equal to the current bus address is not reconfigured.
            if (addr == rte.BusAddress)
            {
                return;
            }

            try
            {
                ConfigureProtocolBus(0, addr, ((IOControllerRoutingEntry)cmbProtocols.SelectedItem).ConfigName);
            }
            catch (Exception ex)
            {
                ErrorHandling.RaiseError(4009, "Error while configuring I2C Bus.\n" + ex.Source, ex);
            }
        }
    }

    // Decoupled from the enter key via txtI2CAddr_KeyDown since we want to run this filter when the focus is lost, too
    private void txtI2CAddrFilter_KeyDown(object sender, KeyEventArgs? e)
    {
        // allow for clearing the box
        TextBox tb = (TextBox)sender;

        // ToolTip is set to null only on success; callers read the ToolTip as the validity flag.
        if (!HexNumberRegex().IsMatch(tb.Text))
        {
            tb.Background = bgViolation;
            tb.ToolTip = "Invalid hexadecimal string - use characters in [0-9], [a-f], or [A-F]";
        }
        else if (!ushort.TryParse(tb.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort value) || value > 0x7F)
        {
            // The accepted range is 0 to 0x7F. TryParse also fails for text too large for ushort,
            // such as "FFFFF", which gets this same message.
            tb.Background = bgViolation;
            tb.ToolTip = "Value must be less than 0x7F";
        }
        else
        {
            tb.Background = bgFine;
            tb.ToolTip = null;
        }
    }

    /// <summary>
    /// KeyDown fires before the typed character reaches Text, so this filter sees the text as it
    /// was before the current keystroke; LostFocus runs it once more on the final text.
    /// </summary>
    private void txtI2CAddr_KeyDown(object sender, KeyEventArgs e)
    {
        // allow for clearing the box
        txtI2CAddrFilter_KeyDown(sender, e);

        TextBox tb = (TextBox)sender;
        isI2CAddrValid = (tb.ToolTip is null);

        // Only Enter applies the address; other keys just validate.
        if (e.Key == Key.Enter && isI2CAddrValid)
        {
            uint addr = Convert.ToUInt32(tb.Text, 0x10);
            try
            {
                ConfigureProtocolBus(0, addr, ((IOControllerRoutingEntry)cmbProtocols.SelectedItem).ConfigName);

                // Recorded only after ConfigureProtocolBus returned, so a rejected address is not
                // restored at the next dialog start.
                lastI2CAddr = tb.Text;
            }
            catch (Exception ex)
            {
                ErrorHandling.RaiseError(4009, "Error while configuring I2C Bus.\n" + ex.Source, ex);
            }
        }
    }

    private void btnScanI2CBus_Click(object sender, RoutedEventArgs e)
    {
        // Validity of the bounds comes from their ToolTips, not from parsing here.
        if (tbI2CLower.ToolTip is not null || tbI2CUpper.ToolTip is not null)
        {
            MessageBox.Show("Invalid scan range. Make sure both values are valid hexadecimal addresses ≤ 0x7F", "Scan Aborted", MessageBoxButton.OK);
            return;
        }

        try
        {
            uint lower = Convert.ToUInt32(tbI2CLower.Text, 0x10);
            uint upper = Convert.ToUInt32(tbI2CUpper.Text, 0x10);

            uint[] possibleAddresses = ScanProtocolBus(lower, upper, false);

            // Finding no device leaves the address unchanged and shows nothing.
            if (possibleAddresses.Length == 0)
            {
                return;
            }

            uint result;
            if (possibleAddresses.Length > 1)
            {
                ScanDevicesDialog dialog = new(possibleAddresses) { Owner = this };
                bool? showDialog = dialog.ShowDialog();
                // A closed dialog, a false result or no choice all count as cancelling.
                if ((dialog.Choice is null) || showDialog is null || showDialog == false)
                {
                    Pages.Logging.ActivityLog.LogMessage(@"Multiple addresses found. User cancelled address selection.", Pages.Logging.LogLevel.Activity);
                    return;
                }

                result = (uint)dialog.Choice;
            }
            else
            {
                result = possibleAddresses[0];
            }

            Pages.Logging.ActivityLog.LogMessage(@"Device found at 0x" + Convert.ToString(result, 0x10) + "\r\nAddress will be updated.", Pages.Logging.LogLevel.Activity);

            // The bus is reconfigured before the text changes, so if it throws the box keeps its
            // old address.
            ConfigureProtocolBus(0, result, ((IOControllerRoutingEntry)cmbProtocols.SelectedItem).ConfigName);
            string resultAddrHex = $"{result:X}";
            tbI2CAddr.Text = resultAddrHex;
            lastI2CAddr = resultAddrHex;
        }
        catch (Exception ex)
        {
            ErrorHandling.RaiseError(4009, "Error while scanning or configuring I2C Bus.\n" + ex.Source, ex);
        }

    }

    private void cmbInterfaces_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox cmb)
        {
            if (cmb.SelectedItem is InterfaceConnectedInfo ici)
            {
                Device dev = GetDevice();
                IOControllerRoutingEntry? rte = dev.IOConfigs[dev.ActiveIOConfig];

                // Reconnecting happens only when the selected entry differs in type or serial
                // number from the interface in use, so re-selecting the current entry sends
                // nothing.
                if (rte is not null &&
                    (rte.InterfaceType != ici.InterfaceType ||
                    rte.CI?.SerialNumber != ici.SerialNumber))
                {
                    IOController.Connect(dev, ici.InterfaceType, ici.SerialNumber);

                    // this should always succeed, but here's a simple check to avoid null in case it's changed later
                    IOControllerRoutingEntry? result = dev.IOConfigs[dev.ActiveIOConfig];
                    if (result == null ||
                        result.InterfaceType != ici.InterfaceType ||
                        result.CI?.SerialNumber != ici.SerialNumber)
                    {
                        // Falls back to the Simulation entry, which must be in the list or First()
                        // throws. Setting SelectedItem re-enters this handler for that entry.
                        cmb.SelectedItem = cmb.ItemsSource.Cast<InterfaceConnectedInfo>().First(x => x.InterfaceType == "Simulation");
                        btnIdentify.IsEnabled = false;
                    }
                    else
                    {
                        btnIdentify.IsEnabled = (ici.InterfaceType != "Simulation");
                    }


                }
            }
        }
    }

    private void cmbProtocols_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox cmb)
        {
            if (cmb.SelectedItem is IOControllerRoutingEntry rte)
            {
                Device dev = GetDevice();
                IOControllerRoutingEntry? priorRTE = dev.IOConfigs[dev.ActiveIOConfig];

                // A revert sets SelectedItem back to the active config, which re-enters this
                // handler with equal names and so does nothing.
                if (null != priorRTE && priorRTE.ConfigName != rte.ConfigName)
                {
                    // request user confirmation for the switch
                    if (IronPythonManager.HasHook(dev, IPyHooks.ProtocolChange_Confirm))
                    {
                        object? okay = IronPythonManager.Hook(dev, IPyHooks.ProtocolChange_Confirm, [rte.ConfigName]);

                        // Anything but a boolean true from the hook cancels the switch, including
                        // null or a non-bool result.
                        if ((okay is not bool result) || (result is false))
                        {
                            cmb.SelectedItem = priorRTE;
                            SetProtocolSpecificVisibilities(priorRTE.Protocol);
                            return;
                        }
                    }

                    // request IOController to switch
                    try
                    {
                        // The device switch is requested before any local update, so a failure
                        // leaves both device and display on the prior config.
                        ConfigureProtocolBus(dev, rte.Bus, rte.BusAddress, rte.ConfigName);
                    }
                    catch (Exception ex)
                    {
                        ErrorHandling.RaiseError(4009, $"Error while configuring {rte.Protocol} bus", ex);
                        cmb.SelectedItem = priorRTE;
                        SetProtocolSpecificVisibilities(priorRTE.Protocol);
                        return;
                    }

                    // local updates
                    UpdateDisplayedConfigDataForProtocol(rte);
                    // The DeviceProtocol_Changed hook is sent only after the switch and the
                    // display update have succeeded.
                    SetProtocolSpecificVisibilities(rte.Protocol);

                    // send signal of protocol changed
                    IronPythonManager.Hook(dev, IPyHooks.DeviceProtocol_Changed, [rte.ConfigName]);
                }
            }
        }
    }

    private void tbSPIClockRate_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        TextBox? tb = sender as TextBox;
        if (tb is not null)
        {
            if (!tb.IsKeyboardFocusWithin)
            {
                tb.Focus();
            }
        }
    }

    private void tbSPIClockRate_GotFocus(object sender, RoutedEventArgs e)
    {
        TextBox? tb = sender as TextBox;
        if (tb is not null)
        {
            tb.SelectAll();
        }
    }

    private void tbSPIClockRate_LostFocus(object sender, RoutedEventArgs e)
    {
        // force a last update of coercions - this isn't an exact duplicate since the KeyDown event is not triggered for lost focus events
        tbSPIClockRateFilter_KeyDown(sender, null);

        if (isSPIClockRateValid)
        {
            TextBox tb = (TextBox)sender;
            IOControllerRoutingEntry rte = (IOControllerRoutingEntry)cmbProtocols.SelectedItem;
            (_, uint coerced) = CoerceClockRate(rte, tb.Text);
            // Only a rate that differs from the one in force after coercion is sent, so leaving
            // the box unchanged does not reconfigure.
            if (coerced != lastClockRateSPI)
            {
                UpdateClockRate(GetDevice(), rte.Protocol, coerced);
            }
        }
    }

    // Decoupled from the enter key via tbSPIClockRate_KeyDown since we want to run this filter when the focus is lost, too
    private void tbSPIClockRateFilter_KeyDown(object sender, KeyEventArgs? e)
    {
        // allow for clearing the box
        TextBox tb = (TextBox)sender;

        // Only digits are checked here; coercion to what the interface supports happens in
        // CoerceClockRate when the rate is applied.
        if (!ClockRateSPIRegex().IsMatch(tb.Text))
        {
            isSPIClockRateValid = false;
            tb.Background = bgViolation;
            tb.ToolTip = "Invalid clock rate string - may only contain decimal digits 0-9";
        }
        else
        {
            isSPIClockRateValid = true;
            tb.Background = bgFine;
            tb.ToolTip = null;
        }
    }

    private void tbSPIClockRate_KeyDown(object sender, KeyEventArgs e)
    {
        // allow for clearing the box
        tbSPIClockRateFilter_KeyDown(sender, e);

        if (e.Key == Key.Enter && isSPIClockRateValid)
        {
            TextBox tb = (TextBox)sender;
            IOControllerRoutingEntry rte = (IOControllerRoutingEntry)cmbProtocols.SelectedItem;
            (_, uint coerced) = CoerceClockRate(rte, tb.Text);
            if (coerced != lastClockRateSPI)
            {
                UpdateClockRate(GetDevice(), rte.Protocol, coerced);
            }
        }

    }



    private void cmbI2CClockRate_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This combobox "injects" selection changes back into the SelectionChanged event only for internal use, so here we can prevent things
        // from happening when the SelectedItem receives a value from an embedded configuration, it should not impact device configuration
        if (vetoClockRateChange || (cmbProtocols.SelectedItem == null))
        {
            return;
        }

        IOControllerRoutingEntry rte = (IOControllerRoutingEntry)cmbProtocols.SelectedItem;

        // update device configuration
        UpdateClockRate(GetDevice(), rte.Protocol, (uint)cmbI2CClockRate.SelectedIndex);
        
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void btnIdentify_Click(object sender, RoutedEventArgs e)
    {
        // With no interface (CI null) result is null and is treated like a failed dispatch.
        var result = ((IOControllerRoutingEntry)cmbProtocols.SelectedItem).CI?.Dispatch(new USBIO.MessageBase(-1, USBIO.MessageCommand.GENERAL_IDENTIFY));
        // A click has already toggled IsChecked; on failure the state is inverted so the button
        // shows the identify state from before the click.
        if (result is null || result.Status != USBIO.ReturnStatus.OK)
        {
            if (btnIdentify.IsChecked == true)
            {
                btnIdentify.IsChecked = false;
            }
            else if (btnIdentify.IsChecked == false)
            {
                btnIdentify.IsChecked = true;
            }
        }
    }
}
