/*
 * Device contract for I2C buses: register reads and writes, bus scans, creating, reviewing and
 * deleting a bus configuration, and resetting the bus, each returning an IReturnMessage status.
 */
namespace USBIO
{
    public interface II2CSupported : ICommunicationInterface
    {
        int I2C_BusCount { get; }
        IReturnMessage I2C_Write(RegisterIOMessage ioMessage);
        IReturnMessage I2C_Read(RegisterIOMessage ioMessage);
        IReturnMessage I2C_Scan(ScanProtocolMessage scanMessage);
        IReturnMessage I2C_SetConfig(ConfigureProtocolMessage createMessage);

        IReturnMessage I2C_GetConfig(ConfigureProtocolMessage reviewMessage);
        IReturnMessage I2C_DeleteConfig(ConfigureProtocolMessage updateMessage);
        IReturnMessage I2C_Reset();
    }
}
