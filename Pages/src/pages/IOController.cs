using Pages.DelayedEvent;
using Simulation;
using System;
using System.Collections.Generic;
using System.Linq;
using USB2ANY;
using USBIO;
using WindowsUtilities;

#pragma warning disable CA1416

namespace Pages
{
    /// <summary>
    /// Static router from each device to its communication interface. A device only has a routing
    /// entry after Connect has run for it, and Connect always leaves it with a CI, falling back to
    /// simulation when no USB2ANY can be opened.
    /// </summary>
    public static class IOController
    {
        #region Member Variables

        // USBDevice checker
        private static readonly IUsbEventWatcher usbEventWatcher = new UsbEventWatcher(true, true);

        // USBDevice lists
        // 
        // Key: USB device type name (separate from I2C/SPI bus protocol names)
        // Value: list of all devices in the system of the particular type
        private static readonly Dictionary<string, List<UsbDevice>> connectedDevices = new()
        {
            { "USB2ANY", new() },
            { "TIHera_CDCM6208", new() },
            { "TIHera_CDCE62005", new() },
            { "TIHera_CDCE62002", new() },
            { "TIHera_CDCE72010", new() },
            { "FTDI_CDCE9xx", new() }
        };

        // Communication Interface (CI) -> active device list
        //
        // Key: TICSPro2 device
        // Value: Communication Interface (CI) + active I2C/SPI configuration data
        private static readonly Dictionary<Device, IOControllerRoutingEntry> connectionRoutingTable = new();

        // TICSPro2 device -> GPIO table
        //
        // Key: TICSPro2 device
        // Value: GPIO address/data storage table
        private static readonly Dictionary<Device, IOControllerGPIOTableEntry> GPIOTable = new();

        // Transaction ID counter
        private static int _transactionID = 0;

        #endregion

        #region Public Methods

        /// <summary>
        /// Class-specific main entry point to the I/O controller globally. Use this for creating class state shared between controls or windows and
        /// troubleshooting acquired without naming a class in code.
        /// </summary>
        public static void OnStartup()
        {
            // If devices are present, check what is connected and register them as a communication interface.
            _ = RegisterCommunicationInterfaces(usbEventWatcher.UsbDeviceList);

            // Set up auto-i/o registration and logging
            usbEventWatcher.UsbDeviceAdded += USB_DeviceAdded;
            // Both handlers can call Connect or Disconnect, and those only act on devices that
            // already have routing entries.
            usbEventWatcher.UsbDeviceRemoved += USB_DeviceRemoved;

            // New devices will be detected in the background and populated in connectedDevices automatically. Disconnects/reconnects will be 
            // tracked and maintain and re-establish the I/O interface connection (or simulation mode) as appropriate.
        }

        /// <summary>
        /// Class-specific shutdown controller to handle application exit and closing.
        /// </summary>
        public static void OnShutdown()
        {
            // Force all devices back into simulation mode
            Disconnect();

            // Clear out all tracked device connections
            connectedDevices.Clear();

            // Remove event hooks
            usbEventWatcher.UsbDeviceAdded -= USB_DeviceAdded;
            // Unhooking after Disconnect() means a removal arriving during shutdown still finds
            // the table empty and only updates the lists.
            usbEventWatcher.UsbDeviceRemoved -= USB_DeviceRemoved;
        }

        /// <summary>
        /// Little trick to get the firmware load prompt window foregrounded on certain Windows configurations.
        /// </summary>
        private static void AttemptToFocusUSB2ANYFirmwareWindow()
        {
            // The lookup is by window title. A zero handle means the window is not up, and nothing
            // is focused.
            nint firmwareWindow = WindowFocusHelper.GetDllWindowHandle("USB2ANY Firmware Requirement");
            if (firmwareWindow != nint.Zero)
            {
                WindowFocusHelper.FocusWindow(firmwareWindow);
            }
        }

        /// <summary>
        /// Get the next transaction ID to use and cycle around when applicable.
        /// </summary>
        public static int TransactionID
        {
            get
            {
                // Resetting before the increment keeps IDs within 1..int.MaxValue. Without the
                // reset, ++ would wrap to int.MinValue. For example, after int.MaxValue is handed
                // out, the next call returns 1.
                if (_transactionID == int.MaxValue) _transactionID = 0;
                return ++_transactionID;
            }
        }

        /// <summary>
        /// Connects a device to a specified communication interface type. This will disconnect from the active interface (if any) and move
        /// communication to the new interface.
        /// </summary>
        /// <param name="device">DeviceAttributes instance containing IOConfigs (I2C bus specifications).</param>
        /// <param name="interfaceType">A case-sensitive string containing the interface name from Interfaces.json.</param>
        /// <param name="serialNumber">Optional - serial number of the interface for device interfaces. Omit it for simulation mode.</param>
        public static void Connect(Device device, string interfaceType, string serialNumber = "")
        {
            // Check if this device is already connected to a communication interface or simulation mode
            if (connectionRoutingTable.TryGetValue(device, out IOControllerRoutingEntry existingEntry))
            {
                // If so, close it
                existingEntry.CI?.Close();
            }

            // Connect to the specified interface
            IReturnMessage r;
            // Interface types other than USB2ANY leave this null and so always end up in
            // simulation mode.
            ICommunicationInterface? communicationInterface = null;
            bool noDeviceFound = false;
            if (interfaceType == "USB2ANY")
            {
                // If the serial number wasn't specified, scan for the first active USB2ANY interface
                if (string.IsNullOrEmpty(serialNumber))
                {
                    // Get all USB2ANY interfaces
                    r = USB2ANY.USB2ANY.ListAvailableInterfaces(out InterfaceInfo[]? usb2anyDevices);
                    
                    // Select the first device found
                    if (r.Status == ReturnStatus.OK && usb2anyDevices != null && usb2anyDevices.Length > 0)
                    {
                        // Without a serial number, the first interface the driver lists is used,
                        // whatever else is connected.
                        serialNumber = usb2anyDevices[0].SerialNumber;
                    }
                    else // Connecting to simulation mode
                    {
                        noDeviceFound = true;
                    }
                }
                
                // The delayed focus call is scheduled only when a real open is attempted. It fires
                // 500 ms later, whether or not Open has returned.
                if (!noDeviceFound)
                {
                    // Set up a hook because this might take some time depending on whether the firmware needs to be loaded
                    // onto the device when a USB2ANY is first connected after boot.
                    DelayedEventManager.DelayEvent(AttemptToFocusUSB2ANYFirmwareWindow, 500);

                    // Open a connection to the specified serial number
                    r = USB2ANY.USB2ANY.Open(serialNumber, out communicationInterface);

                    // If that fails, take the appropriate action
                    if (communicationInterface == null || r.Status != ReturnStatus.OK)
                    {
                        noDeviceFound = true;
                    }
                }
            }
            // For other interface types, whether physical or conceptual, they will be handled here

            // If we haven't found a connectable device, open Simulation mode
            if (noDeviceFound || communicationInterface == null)
            {
                // Simulation is reported with an empty serial number.
                serialNumber = "";
                Simulation.Simulation.Open(serialNumber, out communicationInterface);
                interfaceType = "Simulation";
            }

            // Copy current config object before updating the details since we're inspecting the current setting when replacing it
            IOControllerRoutingEntry newEntry = device.IOConfigs[device.ActiveIOConfig];

            // Configure all I2C/SPI commands with details from the JSON
            for (int i = 0; i < newEntry.Configs.Length; i++)
            {
                // Configs are sent in ConfigID order 0..n-1. A failure logs and stops the
                // remaining IDs, but the entry is still routed below.
                r = communicationInterface.Dispatch(
                    new ConfigureProtocolMessage(
                        ID: TransactionID,
                        Command: MessageCommand.PROTOCOL_SET,
                        Protocol: newEntry.Protocol,
                        Bus: newEntry.Bus,
                        BusAddress: newEntry.BusAddress,
                        ConfigID: i,
                        Config: newEntry.Configs[i]
                    )
                );

                if (r.Status != ReturnStatus.OK)
                {
                    Logging.ActivityLog.LogMessage(
                        $"Error during I/O interface connection.\r\n{r.Message}",
                        Logging.LogLevel.Error);
                    break;
                }
            }

            // Update the entry with the new CI
            newEntry.CI = communicationInterface;
            // interfaceType is "Simulation" here if the fallback was taken, so the stored type
            // always matches the CI.
            newEntry.InterfaceType = interfaceType;

            // Put the new connection in situ
            connectionRoutingTable[device] = newEntry;

            // GPIO configuration
            IOControllerGPIOTableEntry? gpioEntry = device.GPIOConfigs;
            // Devices without GPIOConfigs get no GPIOTable entry, so WriteGPIO and ReadGPIO throw
            // for them.
            if (gpioEntry != null)
            {
                r = communicationInterface.Dispatch(
                    new WriteGPIOMessage(
                        ID: TransactionID,
                        Command: MessageCommand.GPIO_SET,
                        GPIOAddresses: gpioEntry.Address,
                        GPIOModes: gpioEntry.Mode,
                        GPIOStates: gpioEntry.State
                    )
                );

                if (r.Status != ReturnStatus.OK)
                {
                    Logging.ActivityLog.LogMessage(
                        $"Error during I/O interface connection.\r\n{r.Message}",
                        Logging.LogLevel.Error);
                }

                // The GPIO entry takes the new CI even when GPIO_SET failed.
                gpioEntry.CI = communicationInterface;
                gpioEntry.InterfaceType = interfaceType;

                // Put the new connection in situ
                GPIOTable[device] = gpioEntry;
            }

            // Update connection info
            InterfaceConnectionSingleton.SetInterfaceInfo(interfaceType, serialNumber, newEntry.Format());

            // Reset page states
            device.RegMap.SetUncertainPageState();

            // Update listeners (e.g. the IO Selector window)
            InterfaceUpdatedEvent?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Disconnects a device from the active communication interface and enters simulation mode.
        /// </summary>
        /// <param name="device">TICSPro2 device.</param>
        public static void Disconnect(Device device)
        {
            // Check if this device is already connected to a communication interface or simulation mode
            if (!connectionRoutingTable.TryGetValue(device, out IOControllerRoutingEntry existingEntry))
            {
                // Disconnect(device) requires a prior Connect. After Disconnect() clears the
                // table, this throws for every device.
                throw new TICSProException("Device has no RTE entry, how did this happen?", ExceptionSeverity.Unknown);
            }

            // If we're already in simulation mode, don't do anything
            if (existingEntry.InterfaceType == "Simulation") return;

            // If so, close it
            existingEntry.CI?.Close();

            // Put the new entry in place and copy the I2C/SPI configuration to the simulated CI
            Simulation.Simulation.Open("", out ICommunicationInterface communicationInterface);
            // Here the configs are sent from the highest ConfigID down to 0. A failure leaves the
            // lower IDs unsent on the simulated CI.
            for (int i = existingEntry.Configs.Length - 1; i >= 0; i--)
            {
                IReturnMessage r = communicationInterface.Dispatch(
                    new ConfigureProtocolMessage(
                        ID: TransactionID,
                        Command: MessageCommand.PROTOCOL_SET,
                        Protocol: existingEntry.Protocol,
                        Bus: existingEntry.Bus,
                        BusAddress: existingEntry.BusAddress,
                        ConfigID: i,
                        Config: existingEntry.Configs[i]
                    )
                );

                if (r.Status != ReturnStatus.OK)
                {
                    Logging.ActivityLog.LogMessage(
                        $"Error during I/O interface disconnection.\r\n{r.Message}",
                        Logging.LogLevel.Error);
                    break;
                }
            }

            // Update entry info with new CI
            existingEntry.CI = communicationInterface;
            // "Simulation" is the marker that makes later calls return early and that
            // USB_DeviceAdded looks for to auto-connect.
            existingEntry.InterfaceType = "Simulation";

            // GPIO shares the device's CI, so it moves to the same simulation instance.
            if (GPIOTable.TryGetValue(device, out IOControllerGPIOTableEntry? gpioEntry))
            {
                gpioEntry.CI = communicationInterface;
                gpioEntry.InterfaceType = "Simulation";
            }

            // Update connection info
            InterfaceConnectionSingleton.SetInterfaceInfo("Simulation", "n/a", existingEntry.Format());

            // Reset page states
            device.RegMap.SetUncertainPageState();

            // Update listeners (e.g. the IO Selector window)
            InterfaceUpdatedEvent?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Disconnect all devices from the current communication interfaces. This is meant for general shutdown. The
        /// next connect operation will recreate the simulation mode instance. USB2ANY firmware load will need to be
        /// reinitiated if the same device is reconnected (this is handled transparently by the driver).
        /// </summary>
        public static void Disconnect()
        {
            // Every CI, including simulation ones, is closed, and then the table is emptied. Until
            // Connect runs again, the register and scan calls throw KeyNotFoundException.
            foreach (IOControllerRoutingEntry entry in connectionRoutingTable.Values)
            {
                entry.CI?.Close();
            }

            connectionRoutingTable.Clear();

            // The label is reset to the simulation text even though no simulation CI exists yet.
            InterfaceConnectionSingleton.SetInterfaceInfo("Simulation", "n/a", "Not set");
        }

        /// <summary>
        /// Retrieves all available USB2ANY communication interfaces.
        /// </summary>
        /// <returns>Array of USB2ANY communication interface serial numbers.</returns>
        public static List<InterfaceConnectedInfo> ListAvailableUSB2ANY()
        {
            InterfaceConnectedInfo info = InterfaceConnectionSingleton.GetInterfaceInfo();
            IReturnMessage r = USB2ANY.USB2ANY.ListAvailableInterfaces(out InterfaceInfo[]? usb2any);
            if (r.Status != ReturnStatus.OK || usb2any == null)
            {
                ErrorHandling.RaiseError(4008, $"Failed to list available USB2ANY interfaces - {r.Message}");

                // When listing fails, the active USB2ANY is still returned so the selector keeps
                // showing it.
                if (info.InterfaceType == "USB2ANY")
                {
                    return [info];
                }

                return [];
            }

            // Every interface the driver lists is marked with true and false in the last two
            // arguments, unlike the watcher-only entries built in ListInterfaces.
            List<InterfaceConnectedInfo> returnInfo = [.. usb2any.Select(x => new InterfaceConnectedInfo("USB2ANY", x.SerialNumber, true, false))];

            // Don't remove the recently-removed device serial number, since we might enter a timeout where the XML works, but the USB driver is
            // still actively preventing a reconnection.
            if (info.InterfaceType == "USB2ANY")
            {
                // The active interface always goes first. If the driver also lists it, the same
                // serial number appears twice.
                returnInfo.Insert(0, info);
            }

            return returnInfo;
        }

        /// <summary>
        /// Retrieves all available or active communication interfaces.
        /// </summary>
        /// <returns>Array of USB2ANY communication interface serial numbers.</returns>
        public static List<InterfaceConnectedInfo> ListInterfaces()
        {
            List<InterfaceConnectedInfo> availableInterfaces = [];

            // Handle simulation separately since there will only ever be one
            InterfaceConnectedInfo v = InterfaceConnectionSingleton.GetInterfaceInfo();
            // Simulation is always the first entry. The live singleton info is used only when
            // simulation is the active type.
            availableInterfaces.Add(v.InterfaceType == "Simulation" ? v : new InterfaceConnectedInfo("Simulation", "", true, false));

            // Because we hook the device connection, we should have a list of all active USB2ANY devices at any time.
            // However, for type: USB2ANY, the XML and device list must contain the current active interface
            List<InterfaceConnectedInfo> usb2any = ListAvailableUSB2ANY();

            // Devices the watcher still holds but the driver no longer lists are added as
            // inactive. Matching is by serial number only, so the active interface, already at the
            // front of usb2any, is never repeated here.
            List<InterfaceConnectedInfo> usb2anyInactive = [.. connectedDevices["USB2ANY"]
                .Where(x => !usb2any.Any(y => y.SerialNumber == x.SerialNumber))
                .Select(x => new InterfaceConnectedInfo("USB2ANY", x.SerialNumber, false, false))];

            availableInterfaces.AddRange(usb2any);
            availableInterfaces.AddRange(usb2anyInactive);

            return availableInterfaces;
        }

        /// <summary>
        /// Retrieves the appropriate device type based on system path and VID/PID combination.
        /// </summary>
        /// <param name="device">UsbDevice instance to check.</param>
        /// <returns>Device type. If no device found empty string is returned.</returns>
        private static string GetUsbInterfaceTypeFromVIDPID(UsbDevice device)
        {
            // Only paths beginning with "USB" are classified; any other path returns "" and the
            // device is ignored.
            if (!device.DeviceSystemPath.StartsWith("USB")) return "";

            // Assign to device type by VID/PID combination
            if (device.VendorID == "2047")
            {
                // Matching is exact string equality, so VID/PID must arrive as uppercase hex. Each
                // name returned must be a key of connectedDevices, or the Add in
                // RegisterCommunicationInterfaces throws.
                return device.ProductID switch
                {
                    "0301" => "USB2ANY",
                    "1E05" => "TIHera_CDCM6208",
                    "1E01" => "TIHera_CDCE62005",
                    "1E03" => "TIHera_CDCE62002",
                    "16F1" => "TIHera_CDCE72010",
                    _ => "",
                };
            }
            else if (device.VendorID == "0403" && device.ProductID == "6010")
            {
                return "FTDI_CDCE9xx";
            }

            // Return blank if no valid match found
            return "";
        }

        /// <summary>
        /// Adds all currently connected communication interface devices to the connectedDevices lists.
        /// </summary>
        private static List<string> RegisterCommunicationInterfaces(List<UsbDevice>? devices = null)
        {
            List<string> messageList = [];

            // A null or empty list means rescanning everything the watcher knows about. Duplicates
            // are not checked, so registering a device twice lists it twice.
            if (devices == null || devices.Count == 0)
            {
                devices = usbEventWatcher.UsbDeviceList;
            }

            foreach (UsbDevice device in devices)
            {
                string type = GetUsbInterfaceTypeFromVIDPID(device);

                if (!string.IsNullOrEmpty(type))
                {
                    messageList.Add($"{type} device \"{device.DeviceSystemPath}\" connected to PC.");
                    connectedDevices[type].Add(device);
                }
            }

            return messageList;
        }

        /// <summary>
        /// Removes the specified device from its associated device list based on its type and VID/PID combination.
        /// </summary>
        /// <param name="device">UsbDevice to remove from lists.</param>
        /// <returns>Message describing action taken.</returns>
        private static string UnregisterCommunicationInterface(UsbDevice device)
        {
            string onEvent = "";
            string type = GetUsbInterfaceTypeFromVIDPID(device);

            // An unrecognised device has type "", which is not a key, so nothing is removed and ""
            // is returned.
            if (connectedDevices.TryGetValue(type, out var value) && value.Remove(device))
            {
                onEvent = $"{type} device \"{device.DeviceSystemPath}\" disconnected from PC.";
            }

            return onEvent;
        }

        /// <summary>
        /// Clean-up when a USB device is removed.
        /// </summary>
        private static void USB_DeviceRemoved(object? sender, UsbDevice e)
        {
            string onEvent = UnregisterCommunicationInterface(e);
            // Removals of unrecognised devices return here without logging or raising any event.
            if (string.IsNullOrEmpty(onEvent)) return;

            Logging.ActivityLog.LogMessage(onEvent, Logging.LogLevel.Activity);

            // If the device disconnected is our active interface, move to simulation mode (and force communication reset and
            // page refresh)
            bool needToUpdate = false;
            foreach ((Device device, IOControllerRoutingEntry entry) in connectionRoutingTable)
            {
                if (entry.CI?.SerialNumber == e.SerialNumber)
                {
                    // Disconnect raises InterfaceUpdatedEvent itself, which is why needToUpdate
                    // suppresses the second raise below. Only the first device routed to this
                    // serial is moved.
                    Disconnect(device);
                    needToUpdate = true;
                    break;
                }
            }

            // If we did not have to move to simulation mode but a device was removed from the system, still update listeners (in case
            // they are paying attention to the list of connected devices). The IO Selector window, for example, only pays attention to this
            // event to give the best representation of the available IO devices that will impact the user.
            if (!needToUpdate)
            {
                InterfaceUpdatedEvent?.Invoke(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// If the first device attached when in simulation mode is a USB2ANY device, connect it.
        /// </summary>
        private static void USB_DeviceAdded(object? sender, UsbDevice e)
        {
            List<string> onEvent = RegisterCommunicationInterfaces([e]);

            // Additions of unrecognised devices return here without logging or raising any event.
            if (onEvent.Count == 0) return;

            Logging.ActivityLog.LogMessage(onEvent, Logging.LogLevel.Activity);

            // If any device is unassigned, assign it to this USB2ANY
            bool needToUpdate = false;
            foreach ((Device device, IOControllerRoutingEntry entry) in connectionRoutingTable)
            {
                // Any disconnected device will automatically slurp up this device.
                if (entry.InterfaceType == "Simulation")
                {
                    // The break also stops the loop from advancing after Connect has written to
                    // the dictionary being enumerated. Only the first simulated device picks up
                    // the new adapter. Any recognised type, not only USB2ANY, reaches this call.
                    // If USB2ANY.Open fails for that serial, Connect falls back to simulation
                    // again.
                    Connect(device, "USB2ANY", e.SerialNumber);
                    needToUpdate = true;
                    break;
                }
            }

            // If we did not have to move out of simulation mode but a device was added to the system, still update listeners as well.
            if (!needToUpdate)
            {
                InterfaceUpdatedEvent?.Invoke(null, EventArgs.Empty);
            }
        }

        #endregion

        /// <summary>
        /// Writes data in a transaction to a device through a communication interface.
        /// </summary>
        /// <param name="address">I2C or SPI register addresses.</param>
        /// <param name="data">I2C or SPI data.</param>
        /// <param name="direction">USB device I/O direction.</param>
        /// <returns>Return message from ICommunicationInterface, RegisterIOMessage that came from it.</returns>
        public static (IReturnMessage, RegisterIOMessage) EnqueueRegisterIOMessage(uint[] address, ulong[] data, MessageCommand direction, Device device)
        {
            // The indexer throws KeyNotFoundException if the device was never connected or
            // Disconnect() has cleared the table.
            IOControllerRoutingEntry entry = IOController.connectionRoutingTable[device];

            if (entry.CI == null)
            {
                throw new NullReferenceException($"Routing table entry for device \"{device.Name}\" has no communication interface (including simulation mode) - this should not be possible unless I/O is happening while the profile is fully loaded.");
            }

            var message = new RegisterIOMessage(ID: TransactionID, Command: direction, Protocol: entry.Protocol, Bus: entry.Bus, BusAddress: entry.BusAddress, Address: address, Data: data);

            return (entry.CI.Dispatch(message), message);
        }

        /// <summary>
        /// Scans a protocol for an active device or lists active device addresses.
        /// </summary>
        /// <param name="start">First bus address to scan.</param>
        /// <param name="end">Last bus address to scan.</param>
        /// <returns>Return message from ICommunicationInterface, ScanProtocolMessage that came from it.</returns>
        public static (IReturnMessage, ScanProtocolMessage) ScanProtocolBus(uint start, uint end, Device device, bool takeFirst = false)
        {
            IOControllerRoutingEntry entry = IOController.connectionRoutingTable[device];

            if (entry.CI == null)
            {
                throw new NullReferenceException($"Routing table entry for device \"{device.Name}\" has no communication interface (including simulation mode) - this should not be possible unless I/O is happening while the profile is fully loaded.");
            }

            var message = new ScanProtocolMessage(ID: TransactionID, Command: MessageCommand.PROTOCOL_SCAN, Protocol: entry.Protocol, Bus: entry.Bus, LowerLimit: start, UpperLimit: end, TakeFirst: takeFirst);

            return (entry.CI.Dispatch(message), message);
        }

        /// <summary>
        /// For defined device-specific GPIO, writes an output state, tri-states the pin, or toggles it. This function
        /// assumes you know what you're doing and just do it.
        /// </summary>
        /// <param name="address">GPIO bits to operate on.</param>
        /// <param name="state">Output data to write to output pin(s), tri-state or toggle.</param>
        /// <returns>Return message from ICommunicationInterface</returns>
        public static IReturnMessage WriteGPIO(uint[] address, GPIOState[] state, Device device)
        {
            if (!IOController.GPIOTable.TryGetValue(device, out IOControllerGPIOTableEntry? entry))
            {
                throw new TICSProException($"Cannot configure GPIO for device {device.Name}: no GPIO are defined for this device.");
            }

            if (entry.CI == null)
            {
                throw new NullReferenceException($"Routing table entry for device \"{device.Name}\" has no communication interface (including simulation mode) - this should not be possible unless I/O is happening while the profile is fully loaded.");
            }

            // Every pin is forced to push-pull output. The mode array is sized from state, not
            // from address.
            GPIOMode[] mode = new GPIOMode[state.Length];

            for (int i = 0; i < state.Length; i++)
            {
                mode[i] = GPIOMode.OutputPushPull;
            }

            var message = new WriteGPIOMessage(ID: TransactionID, Command: MessageCommand.GPIO_SET, GPIOAddresses: address, GPIOModes: mode, GPIOStates: state);
            return entry.CI.Dispatch(message);
        }

        /// <summary>
        /// For defined device-specific GPIO, writes an output state, tri-states the pin, or toggles it. This function
        /// assumes you know what you're doing and just do it.
        /// </summary>
        /// <param name="address">GPIO bits to operate on.</param>
        /// <param name="mode">Pin mode.</param>
        /// <param name="state">Output data to write to output pin(s), tri-state or toggle.</param>
        /// <returns>Return message from ICommunicationInterface</returns>
        public static IReturnMessage WriteGPIO(uint[] address, GPIOMode[] mode, GPIOState[] state, Device device)
        {
            if (!IOController.GPIOTable.TryGetValue(device, out IOControllerGPIOTableEntry? entry))
            {
                throw new TICSProException($"Cannot configure GPIO for device {device.Name}: no GPIO are defined for this device.");
            }

            if (entry.CI == null)
            {
                throw new NullReferenceException($"Routing table entry for device \"{device.Name}\" has no communication interface (including simulation mode) - this should not be possible unless I/O is happening while the profile is fully loaded.");
            }

            var message = new WriteGPIOMessage(ID: TransactionID, Command: MessageCommand.GPIO_SET, GPIOAddresses: address, GPIOModes: mode, GPIOStates: state);
            return entry.CI.Dispatch(message);
        }

        /// <summary>
        /// For defined device-specific GPIO, reads the current state of one or more pins.
        /// </summary>
        /// <param name="address">GPIO bits to operate on.</param>
        /// <returns>Return message from ICommunicationInterface, ReadGPIOMessage that came from it.</returns>
        public static (IReturnMessage, ReadGPIOMessage) ReadGPIO(uint[] address, Device device)
        {
            if (!IOController.GPIOTable.TryGetValue(device, out IOControllerGPIOTableEntry? entry))
            {
                throw new TICSProException($"Cannot configure GPIO for device {device.Name}: no GPIO are defined for this device.");
            }

            if (entry.CI == null)
            {
                throw new NullReferenceException($"Routing table entry for device \"{device.Name}\" has no communication interface (including simulation mode) - this should not be possible unless I/O is happening while the profile is fully loaded.");
            }

            var message = new ReadGPIOMessage(ID: TransactionID, Command: MessageCommand.GPIO_GET, GPIOAddresses: address);
            return (entry.CI.Dispatch(message), message);
        }

        /// <summary>
        /// Moves an existing device instance's I2C/SPI configuration to a new bus or bus address.
        /// </summary>
        /// <param name="device">TICSPro2 device.</param>
        /// <param name="newBus">New I2C/SPI bus.</param>
        /// <param name="newBusAddress">New I2C/SPI bus address.</param>
        public static string? MoveConfiguration(Device device, uint newBus, uint newBusAddress, string configName)
        {
            // The empty check comes first so that a null name reports "not found" instead of
            // reaching TryGetValue.
            if (string.IsNullOrEmpty(configName) || !device.IOConfigs.TryGetValue(configName, out IOControllerRoutingEntry? config))
            {
                ErrorHandling.RaiseError(4009, $"IO config name \"{configName}\" not found.");
                return null;
            }

            // If the configuration name is the same, simply ask the communication interface to change bus address - potentially no-op
            if (configName == device.ActiveIOConfig)
            {
                // An unchanged bus and address on the active config is a no-op that sends nothing
                // and raises no event.
                if (newBus == config.Bus && newBusAddress == config.BusAddress)
                {
                    Logging.ActivityLog.LogMessage($"IO config is already set for {config.Format()} - no changes required.", Logging.LogLevel.Activity);
                    return null;
                }

                // This can happen when we're in a transient state where we have an config but no CI (e.g. device removed from USB port and no simulation mode to preserve)
                if (config.CI != null)
                {
                    // Update current CI config
                    IReturnMessage r = config.CI.Dispatch(
                        new MoveProtocolMessage(
                            ID: TransactionID,
                            Command: MessageCommand.PROTOCOL_MOVE,
                            Protocol: config.Protocol,
                            Bus: config.Bus,
                            BusAddress: config.BusAddress,
                            NewBus: newBus,
                            NewBusAddress: newBusAddress
                        )
                    );

                    // Returning before Bus/BusAddress are updated keeps the stored config matching
                    // what the CI still holds.
                    if (r.Status != ReturnStatus.OK)
                    {
                        ErrorHandling.RaiseError(4009, r.Message ?? "<unknown>");
                        return r.Message;
                    }
                }

                // Update dictionary config
                config.Bus = newBus;
                config.BusAddress = newBusAddress;

                // Update static label
                InterfaceConnectionSingleton.SetInterfaceInfo(config);

                // Update activity log
                Logging.ActivityLog.LogMessage($"New IO config for device \"{device.Name}\": {config.Format()}.", Logging.LogLevel.Activity);

                // Fire off any external event notifications (e.g. for data control to know the format of the bits presented to the PC changed.)
                ProtocolUpdatedEvent?.Invoke(null, config);

                return null;
            }
            else
            {
                // Check if this device is even connected (we shouldn't be possible not to be, but who knows what you're trying to do here)
                if (connectionRoutingTable.TryGetValue(device, out IOControllerRoutingEntry? existingEntry))
                {
                    // Check if it has been matched with a communication interface (shouldn't be possible to use it if not, but still)
                    if (existingEntry.CI is ICommunicationInterface communicationInterface)
                    {
                        // First remove the configs still handled by the routing table using the active instance so that the communication interface this time doesn't get clobbered.
                        for (int i = existingEntry.Configs.Length - 1; i >= 0; i--)
                        {
                            // Deletion runs from the highest ConfigID down to 0. On a failure the
                            // routing table is left untouched, even though some configs may
                            // already be deleted on the CI.
                            IReturnMessage r = communicationInterface.Dispatch(
                                new ConfigureProtocolMessage(
                                    ID: TransactionID,
                                    Command: MessageCommand.PROTOCOL_DELETE,
                                    Protocol: existingEntry.Protocol,
                                    Bus: existingEntry.Bus,
                                    BusAddress: existingEntry.BusAddress,
                                    ConfigID: i,
                                    Config: existingEntry.Configs[i]
                                )
                            );

                            if (r.Status != ReturnStatus.OK)
                            {
                                ErrorHandling.RaiseError(4009, r.Message ?? "<unknown>");
                                return r.Message;
                            }
                        }

                        // The old entry is unrouted and cleared before the new configs are sent.
                        // The failure branch below restores all three fields and the table slot.
                        connectionRoutingTable.Remove(device);

                        existingEntry.CI = null;
                        string type = existingEntry.InterfaceType;
                        existingEntry.InterfaceType = "";

                        for (int i = 0; i < config.Configs.Length; i++)
                        {
                            // The new bus and address are sent here, but the config object only
                            // takes them after every ID has succeeded.
                            IReturnMessage r = communicationInterface.Dispatch(
                                new ConfigureProtocolMessage(
                                    ID: TransactionID,
                                    Command: MessageCommand.PROTOCOL_SET,
                                    Protocol: config.Protocol,
                                    Bus: newBus,
                                    BusAddress: newBusAddress,
                                    ConfigID: i,
                                    Config: config.Configs[i]
                                )
                            );

                            if (r.Status != ReturnStatus.OK)
                            {
                                existingEntry.CI = communicationInterface;
                                existingEntry.InterfaceType = type;
                                connectionRoutingTable[device] = existingEntry;
                                ErrorHandling.RaiseError(4009, r.Message ?? "<unknown>");
                                return r.Message;
                            }
                        }

                        config.Bus = newBus;
                        config.BusAddress = newBusAddress;
                        config.CI = communicationInterface;
                        config.InterfaceType = type;

                        // Add would throw on an existing key; it is only valid because the entry
                        // was removed above.
                        connectionRoutingTable.Add(device, config);
                        // The active config name changes only after a fully successful move.
                        device.ActiveIOConfig = configName;

                        InterfaceConnectionSingleton.SetInterfaceInfo(config);

                        // Update activity log
                        Logging.ActivityLog.LogMessage($"New IO config for device \"{device.Name}\": {config.Format()}.", Logging.LogLevel.Activity);

                        // Fire off any external event notifications (e.g. for data control to know the format of the bits presented to the PC changed.)
                        ProtocolUpdatedEvent?.Invoke(null, config);
                        
                        return null;
                    }
                }
                // Reached when the device has no routing entry or its entry has no CI; nothing is
                // changed.
                ErrorHandling.RaiseError(4009, "Somehow we don't have an active communication interface (including Simulation) - this shouldn't be possible.");
                return null;
            }
        }

        /// <summary>
        /// Updates the I2C/SPI configuration of an existing communication interface entry (sent by GUI controls like the bus address tool or ScanBus() function).
        /// </summary>
        /// <param name="device">TICSPro2 device.</param>
        /// <param name="config">New updated config as a dictionary of string-string for compatibility with the user definable config format.</param>
        public static void UpdateConfiguration(Device device, Dictionary<string, string> config, int configID = -1, bool fromGUI = false)
        {
            // This reads the device's active config, not the routing table, so it can run on an
            // entry whose CI was cleared by MoveConfiguration.
            IOControllerRoutingEntry entry = device.IOConfigs[device.ActiveIOConfig];

            if (entry.CI == null)
            {
                throw new NullReferenceException($"Routing table entry for device \"{device.Name}\" has no communication interface (including simulation mode) - this should not be possible unless I/O is happening while the profile is fully loaded.");
            }

            int start, end;
            
            // A configID of -1 means every slot; otherwise exactly one slot. For example, with
            // Configs.Length 3, -1 gives i = 0..2 and 1 gives i = 1 only.
            if (configID == -1)
            {
                start = 0;
                end = entry.Configs.Length;
            }
            else
            {
                start = configID;
                end = configID + 1;
            }
            
            for (int i = start; i < end; i++)
            {
                // Every selected slot receives the same dictionary.
                IReturnMessage r = entry.CI.Dispatch(
                    new ConfigureProtocolMessage(
                        ID: TransactionID,
                        Command: MessageCommand.PROTOCOL_SET,
                        Protocol: entry.Protocol,
                        Bus: entry.Bus,
                        BusAddress: entry.BusAddress,
                        ConfigID: i,
                        Config: config
                    )
                );

                if (r.Status != ReturnStatus.OK)
                {
                    // A throw here leaves the stored configs unchanged, although lower IDs may
                    // already have been sent to the CI.
                    throw new Exception(r.Message);
                }
            }

            for (int i = start; i < end; i++)
            {
                foreach (var v in config)
                {
                    // Don't update the MODE, BITS or PAD settings of MSPI configs
                    if (entry.Protocol != IOProtocol.OWI || (v.Key != "MODE" && v.Key != "BITS" && v.Key != "PAD"))
                    {
                        // An out-of-range configID fails here with IndexOutOfRangeException, after
                        // the CI has already been sent that ID.
                        entry.Configs[i][v.Key] = v.Value;
                    }
                }
            }

            // This is a reference comparison, so the label refreshes only when the routing table
            // holds this same entry object. The indexer throws if the device was never connected.
            if (entry == connectionRoutingTable[device])
            {
                InterfaceConnectionSingleton.SetInterfaceInfo(entry);
            }

            // Update activity log
            Logging.ActivityLog.LogMessage($"New IO config metadata update for {device.Name}, IOConfig \"{device.ActiveIOConfig}\": {entry.Format()}", Logging.LogLevel.Activity);

            // GUI pages that call this already have fired an event via passing false to this optional argument (done instead of having a wrapper to minimize code use),
            // and will call this function with fromGUI=true to avoid an event loop of death.
            if (!fromGUI) ProtocolUpdatedEvent?.Invoke(null, entry);
        }

        #region Event Handlers

        /// <summary>
        /// Both events are raised with a null sender.
        /// </summary>
        internal static event EventHandler? InterfaceUpdatedEvent;
        internal static event EventHandler<IOControllerRoutingEntry>? ProtocolUpdatedEvent;

        #endregion
    }

#pragma warning restore CA1416
}
