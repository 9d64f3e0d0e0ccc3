namespace USBIO
{

    /// <summary>
    /// Message used to return information about the USB interfaces
    /// currently being held by the interface.
    /// </summary>
    /// <param name="ID">Message id used to synchronize command across
    /// multiple computers and message handlers.</param>
    /// <param name="Command">Command associated with the message.</param>
    /// <param name="InterfaceInfo">Information about the USB interfaces currently in use.</param>
    public record class ListInterfacesMessage(int ID, MessageCommand Command, USBInfo[] InterfaceInfo)
        : MessageBase(ID, Command)
    {
    }

}
