using System.Collections.Generic;

namespace USBIO
{

    /// <summary>
    /// Message used to configure the current session to implement a given <see cref="IOProtocol"/>.
    /// </summary>
    /// <param name="ConfigID">Tells the USB system which protocol configuration to use.
    /// Mainly used for SPI which uses following values (see USBIO documentation
    /// for details):
    /// SPI_CONFIG_0 - Mode = 0, CKP = 0, CKE = 1
    /// SPI_CONFIG_1 - Mode = 1, CKP = 0, CKE = 0
    /// SPI_CONFIG_2 - Mode = 2, CKP = 1, CKE = 1
    /// SPI_CONFIG_3 - Mode = 3, CKP = 1, CKE = 0
    /// Use 0 for all other kinds of configurations.</param>
    /// <param name="Config">Dictionary of information used to configure the
    /// current communication session. Each configuration
    /// is specified using a given value. Refer to USBIO library for valid values.</param>
    public record class ConfigureProtocolMessage(int ID, MessageCommand Command, IOProtocol Protocol, uint Bus, uint BusAddress, int ConfigID, Dictionary<string, string> Config)
        : ProtocolMessageBase(ID, Command, Protocol, Bus, BusAddress)
    {
    }

}
