/*
 * Device contract for SPI buses that mirrors the I2C contract without a scan: register reads and
 * writes, creating, reviewing and deleting a configuration, and a bus reset.
 */
namespace USBIO
{
    public interface ISPISupported : ICommunicationInterface
    {
        int SPI_BusCount { get; }

        IReturnMessage SPI_Write(RegisterIOMessage ioMessage);
        IReturnMessage SPI_Read(RegisterIOMessage ioMessage);
        IReturnMessage SPI_SetConfig(ConfigureProtocolMessage createMessage);

        IReturnMessage SPI_GetConfig(ConfigureProtocolMessage reviewMessage);
        IReturnMessage SPI_DeleteConfig(ConfigureProtocolMessage updateMessage);
        IReturnMessage SPI_Reset();
    }
}
