/*
 * Message addressing one device on a numbered bus of a protocol.
 */
namespace USBIO
{
    public interface IProtocolMessage : IMessage
    {
        public IOProtocol Protocol { get; }
        public uint Bus { get; }
        public uint BusAddress { get; }
    }
}
