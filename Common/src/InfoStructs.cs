/*
 * Holds a USB VID/PID pair and an interface's serial number with a bus count for each protocol.
 */
using System.Collections.Generic;

namespace USBIO;

public readonly record struct USBInfo(ushort VID, ushort PID);
public record InterfaceInfo(string SerialNumber, Dictionary<IOProtocol, int> BusCounts);
