/*
 * Outcome codes carried in IReturnMessage.Status. OK is the first member, so a default
 * ReturnStatus value is OK.
 */
namespace USBIO
{
    public enum ReturnStatus
    {
        OK,
        ERR_BAD_COMMAND,
        ERR_NOT_SUPPORTED,
        ERR_NOT_CONFIGURED,
        ERR_ALREADY_CONFIGURED,
        ERR_BUFFER_SIZE,
        ERR_INVALID_ADDRESS,
        ERR_PIN_CONFLICT,
        ERR_INTERFACE_SPECIFIC,
        ERR_MISSING_KEY,
        ERR_PARSE_VALUE,
        ERR_VALUE_RANGE,
        ERR_CONFIG_LOOKUP,
        ERR_TRANSACTION_INTERRUPTED
    }
}
