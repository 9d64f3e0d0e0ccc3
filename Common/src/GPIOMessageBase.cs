/*
 * Record carrying a message ID, command and GPIO addresses; ReadGPIOMessage and WriteGPIOMessage
 * build on it.
 */
namespace USBIO;

public record GPIOMessageBase(int ID, MessageCommand Command, uint[] GPIOAddresses) : MessageBase(ID, Command),
    IGPIOMessage;
