/*
 * Extends GPIOMessageBase with GPIOStates, which starts null and can be set after construction.
 */
namespace USBIO;

public record ReadGPIOMessage(int ID, MessageCommand Command, uint[] GPIOAddresses) : GPIOMessageBase(ID, Command, GPIOAddresses)
{
    public GPIOState[]? GPIOStates { get; set; }
}
