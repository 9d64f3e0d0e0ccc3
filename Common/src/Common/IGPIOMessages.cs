/*
 * Message carrying the GPIO pin numbers a GPIO command applies to.
 */
namespace USBIO
{
    public interface IGPIOMessage : IMessage
    {
        uint[] GPIOAddresses { get; }
    }

}
