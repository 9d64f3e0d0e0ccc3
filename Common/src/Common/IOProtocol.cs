using System.Diagnostics.SymbolStore;
using System.Numerics;

namespace USBIO
{
    /// <summary>
    /// Data type to specify which interface the USB to IO interface uses.
    /// </summary>
    public enum IOProtocol
    {
        /// <summary>
        /// Each value is a distinct single bit, so several can be OR-ed into one int mask.
        /// </summary>
        GPIO   = 0x01,
        I2C    = 0x02,
        SMBus  = 0x04,
        SPI    = 0x08,
        uWire  = 0x10,
        OWI    = 0x20,
        I3C    = 0x40
    }
}
