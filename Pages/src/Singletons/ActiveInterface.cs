/*
 * Tracks the active hardware interface in two forms: three WPF dependency properties on one shared
 * instance that the UI can bind to, and a static InterfaceConnectedInfo record returned by
 * GetInterfaceInfo. Both SetInterfaceInfo overloads write the properties through the application
 * dispatcher and then replace the record, so the two views agree after each call. Until a setter
 * runs, both describe simulation, with no serial number in the record. IOControllerRoutingEntry
 * ties a config name and protocol to a bus address and formats them as the protocol text, and
 * IOControllerGPIOTableEntry holds parallel per-pin arrays.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Pages;

public class InterfaceConnectionSingleton : DependencyObject
{
    /// <summary>
    /// Each default here is what a bound control shows before any SetInterfaceInfo call.
    /// </summary>
    public static readonly DependencyProperty ActiveInterfaceTypeProperty =
        DependencyProperty.Register(
            nameof(ActiveInterfaceType), typeof(string), typeof(InterfaceConnectionSingleton),
            new UIPropertyMetadata(defaultValue: "Simulation"));

    public static readonly DependencyProperty ActiveInterfaceSerialProperty =
        DependencyProperty.Register(
            nameof(ActiveInterfaceSerial), typeof(string), typeof(InterfaceConnectionSingleton),
            new UIPropertyMetadata(defaultValue: "n/a"));

    public static readonly DependencyProperty ActiveInterfaceProtocolProperty =
        DependencyProperty.Register(
            nameof(ActiveInterfaceProtocol), typeof(string), typeof(InterfaceConnectionSingleton),
            new UIPropertyMetadata(defaultValue: "Not set"));

    public string ActiveInterfaceType
    {
        get => (string)GetValue(ActiveInterfaceTypeProperty);
        set => SetValue(ActiveInterfaceTypeProperty, value);
    }

    public string ActiveInterfaceSerial
    {
        get => (string)GetValue(ActiveInterfaceSerialProperty);
        set => SetValue(ActiveInterfaceSerialProperty, value);
    }

    public string ActiveInterfaceProtocol
    {
        get => (string)GetValue(ActiveInterfaceProtocolProperty);
        set => SetValue(ActiveInterfaceProtocolProperty, value);
    }

    /// <summary>
    /// Starting record, matching the property defaults, except that the serial is empty here rather
    /// than "n/a".
    /// </summary>
    private static InterfaceConnectedInfo info = new("Simulation", "", IsAvailable: false, IsActive: true);

    internal static InterfaceConnectedInfo GetInterfaceInfo() => info;

    public static void SetInterfaceInfo(string interfaceType, string serialNumber, string protocolInfo)
    {
        // DependencyObject values can only be set on the thread that owns the object, so Invoke
        // runs the writes on the UI thread and blocks until they finish. With no Application, the
        // properties keep their old values but the record below is still replaced.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            Instance.ActiveInterfaceType = interfaceType;
            Instance.ActiveInterfaceProtocol = protocolInfo;
            Instance.ActiveInterfaceSerial = serialNumber;
        });
        info = new InterfaceConnectedInfo(interfaceType, serialNumber, IsAvailable: false, IsActive: true);
    }

    public static void SetInterfaceInfo(IOControllerRoutingEntry rte)
    {
        // Unlike the overload above, this one has no null check, so it needs a running
        // Application.
        Application.Current.Dispatcher.Invoke(() =>
        {
            Instance.ActiveInterfaceType = rte.InterfaceType;
            Instance.ActiveInterfaceProtocol = rte.Format();
            // The UI gets "n/a" for a missing interface, while the record below stores an empty
            // string.
            Instance.ActiveInterfaceSerial = rte.CI?.SerialNumber ?? "n/a";
        });
        info = new InterfaceConnectedInfo(rte.InterfaceType, rte.CI?.SerialNumber ?? "", IsAvailable: false, IsActive: true);
    }

    /// <summary>
    /// The setter is private and never called here, so this one instance is the only one the
    /// setters write to.
    /// </summary>
    public static InterfaceConnectionSingleton Instance { get; private set; } = new();
}

public record InterfaceConnectedInfo(string InterfaceType, string SerialNumber, bool IsAvailable, bool IsActive)
{
    /// <summary>
    /// Simulation shows only its type; any other type "X" with serial "42" shows "X: 42".
    /// </summary>
    public string Text => InterfaceType == "Simulation" ? InterfaceType : string.Concat(InterfaceType, ": ", SerialNumber);
}

public class IOControllerRoutingEntry(
    string configName,
    USBIO.IOProtocol protocol,
    uint bus,
    uint busAddress,
    Dictionary<string, string>[] configs)
{
    public string ConfigName { get; init; } = configName;
    public USBIO.IOProtocol Protocol { get; init; } = protocol;
    public Dictionary<string, string>[] Configs { get; init; } = configs;
    public uint Bus { get; set; } = bus;
    public uint BusAddress { get; set; } = busAddress;
    public USBIO.ICommunicationInterface? CI { get; set; } = null;
    public string InterfaceType { get; set; } = string.Empty;
    /// <summary>
    /// Examples with ConfigName "A" and Bus 1: I2C or SPI at address 5 gives "A::1::0x05", because
    /// the hex is padded to at least two digits; GPIO at address 5 gives "A::1::GPIO5". OWI reads
    /// STATE_MACHINE_LABEL from the first config dictionary and parses it as an OWIMode, so an
    /// empty Configs array, a missing key or an unknown name throws instead of returning text.
    /// </summary>
    public string Format() => (Protocol switch {
        USBIO.IOProtocol.I2C or USBIO.IOProtocol.SPI =>
            $"{ConfigName}::{Bus}::0x{BusAddress.ToString("X").PadLeft(2, '0')}",
        USBIO.IOProtocol.GPIO =>
            $"{ConfigName}::{Bus}::GPIO{BusAddress}",
        USBIO.IOProtocol.OWI =>
            $"{ConfigName}::{Bus}::{Enum.Parse<OWIMode>(Configs[0]["STATE_MACHINE_LABEL"])}",
        _ => "Unrecognized"
    });

    public string Text => $"{ConfigName} - {Protocol}";
}

public class IOControllerGPIOTableEntry
{
    public string[] Name;
    public uint[] Address;
    public USBIO.GPIOMode[] Mode;
    public USBIO.GPIOState[] State;
    public readonly Dictionary<string, int> Indices;

    /// <summary>
    /// All four arrays are sized to GPIOCount and indexed by pin position; Indices only gets that
    /// capacity and starts empty.
    /// </summary>
    public IOControllerGPIOTableEntry(int GPIOCount) {
        Name = new string[GPIOCount];
        Address = new uint[GPIOCount];
        Mode = new USBIO.GPIOMode[GPIOCount];
        State = new USBIO.GPIOState[GPIOCount];
        Indices = new Dictionary<string, int>(GPIOCount);
    }
    public USBIO.ICommunicationInterface? CI { get; set; } = null;
    public string InterfaceType { get; set; } = string.Empty;
}
