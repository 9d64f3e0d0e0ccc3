namespace USBIO
{
    /// <summary>
    /// Message used to move a protocol from its current USB address to a new one.
    /// </summary>
    /// <param name="NewBus">New bus designation for the given protocol.</param>
    /// <param name="NewBusAddress">New bus address that the protocol will use.</param>
    public record class MoveProtocolMessage(int ID, MessageCommand Command, IOProtocol Protocol, uint Bus, uint BusAddress, uint NewBus, uint NewBusAddress)
        : ProtocolMessageBase(ID, Command, Protocol, Bus, BusAddress)
    {
    }

}
