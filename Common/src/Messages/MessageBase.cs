namespace USBIO
{
    /// <summary>
    /// Basic data for all messages send using the bridge interface.
    /// </summary>
    /// <param name="ID">Id of the message to synchronize commands between multiple devices.</param>
    /// <param name="Command">Kind of command to excecute on USB interface.</param>
    public record class MessageBase(int ID, MessageCommand Command) : IMessage
    {
    }

}
