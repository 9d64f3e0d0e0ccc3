/*
 * Device contract for GPIO access, adding a pin count and set/get calls.
 */
namespace USBIO
{
    public interface IGPIOSupported : ICommunicationInterface
    {
        int GPIO_Count { get; }

        IReturnMessage GPIO_Set(WriteGPIOMessage gpioMessage);
        IReturnMessage GPIO_Get(ReadGPIOMessage gpioMessage);
    }
}
