/*
 * Scan request for one protocol and bus; the limits default to 0 and TakeFirst to false, and
 * FoundAddresses starts null.
 */
namespace USBIO;

public record ScanProtocolMessage(int ID, MessageCommand Command,
IOProtocol Protocol, uint Bus, uint LowerLimit = 0, uint UpperLimit = 0, bool TakeFirst = false) : MessageBase(ID, Command)
{
    public uint[]? FoundAddresses { get; set; }
}
