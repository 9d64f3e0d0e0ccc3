/*
 * Adds GPIO modes, states and a pin-conflict override flag, false by default, to GPIOMessageBase.
 */
namespace USBIO;

public record WriteGPIOMessage(int ID, MessageCommand Command, uint[] GPIOAddresses,
GPIOMode[] GPIOModes, GPIOState[] GPIOStates, bool OverridePinConflicts = false) : GPIOMessageBase(ID, Command, GPIOAddresses);
