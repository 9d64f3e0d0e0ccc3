/*
 * Commands for Dispatch: GENERAL_ ones concern devices, PROTOCOL_ ones a bus, and GPIO_ ones pins.
 */
namespace USBIO
{
    public enum MessageCommand
    {
        GENERAL_LIST,
        GENERAL_OPEN,
        GENERAL_CLOSE,
        GENERAL_IDENTIFY,
        GENERAL_RESET,
        PROTOCOL_READ,
        PROTOCOL_WRITE,
        PROTOCOL_SET,
        PROTOCOL_GET,
        PROTOCOL_MOVE,
        PROTOCOL_DELETE,
        PROTOCOL_RESET,
        PROTOCOL_SCAN,
        GPIO_SET,
        GPIO_GET
    }
}
