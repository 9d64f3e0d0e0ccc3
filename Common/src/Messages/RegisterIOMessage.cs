namespace USBIO
{
    /// <summary>
    /// Message passed to the DLL API to implement the register IO protocol.
    /// This protocol is used to communicate with low powered chips by reading
    /// CHIP_REGISTERS and DATA_REGISTERS to get a response. Refer to the lower level
    /// documentation for specifics on how to communicate with a given device.
    /// </summary>
    /// <param name="Address">CHIP_REGISTERS used by the device that is being communicated
    /// with.</param>
    /// <param name="Data">DATA_REGISTERS used to send write data and read data. Only the 
    /// first size of Address number of I/O operations will register as a value because
    /// only the address register is being returned to calling code.</param>
    public record class RegisterIOMessage(int ID, MessageCommand Command, IOProtocol Protocol, uint Bus, uint BusAddress, uint[] Address, ulong[] Data)
        : ProtocolMessageBase(ID, Command, Protocol, Bus, BusAddress)
    {
        /// <summary>Internal Flag.</summary>
        public uint Processed { get; set; }
    }

}
