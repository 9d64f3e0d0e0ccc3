namespace USBIO
{
    /// <summary>
    /// Base class used to update the internal information about the protocols currently in use.
    /// The message is send to the USBIO api to communicate with a USB device using
    /// the given protocol.
    /// </summary>
    /// <param name="Protocol" > information about the protocol used to communicate with the USB device.</param>
    /// <param name="Bus" > information about the USB bus connection.</param>
    /// <param name="BusAddress" > information about the USB bus address.</param>
    public record class ProtocolMessageBase(int ID, MessageCommand Command, IOProtocol Protocol, uint Bus, uint BusAddress)
        : MessageBase(ID, Command), IProtocolMessage
    {
    }

}
