/*
 * Declares the native entry points of the 64-bit USB2ANY_64.dll library so managed code can call
 * them through platform invoke. Each extern method binds by its own name to an export of that
 * library and returns an int. Control goes straight from the caller into native code with no
 * managed logic in between, so argument order, types and counts must match the native signatures
 * exactly. Apart from discovery and open, every call takes an int handle as its first argument,
 * and the caller allocates and sizes any byte arrays used for data.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace USB2ANY
{
    /// <summary>
    /// Being internal and static, it holds no instance state and is callable only from this
    /// assembly.
    /// </summary>
    internal static class U2A64
    {
        const string dllPath = "USB2ANY_64.dll";
        /// <summary>
        /// CharSet.Unicode passes the StringBuilder as a UTF-16 buffer of its current Capacity, so
        /// the caller must reserve enough capacity first; text the native side writes there shows
        /// up in the builder afterwards. SetLastError = false here and on every other declaration
        /// means Marshal.GetLastWin32Error carries nothing from these calls.
        /// </summary>
        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aGetSerialNumber(int index, StringBuilder SerialNumber);

        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aFindControllers();

        /// <summary>
        /// The serial number goes as a raw byte array rather than a string, so CharSet does not
        /// touch it; the native side receives a pointer to the bytes, and any text encoding or
        /// terminating zero must already be in the array.
        /// </summary>
        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        unsafe internal static extern int u2aOpen(
            byte[] SerialNumber
        );

        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aClose(int handle);

        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aLED_WriteControl(int handle, LED LEDState);

        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aLED_SetState(int handle, LEDState state, BlinkCode code);

        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aPower_Enable(int handle, Power_3V3 power_3V3, Power_5V0 power_5V0, Power_ADJ power_Adj);

        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aGPIO_ReadPort(int handle, byte GPIO_Port);

        /// <summary>
        /// nBytes is a byte, so one call can describe at most 255 bytes, and data must be at least
        /// that long because the native side gets only a pointer, not the array length.
        /// </summary>
        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aGPIO_ReadState(
            int handle,
            byte nBytes,
            [Out] byte[] data
        );

        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aGPIO_WritePort(int handle, byte GPIO_Port, byte state);

        /// <summary>
        /// Takes exactly 13 pin values, GPIO0 through GPIO12, as separate arguments in order;
        /// swapping two arguments compiles fine but drives the wrong pins.
        /// </summary>
        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aGPIO_WriteState(
                int handle,
                GPIO_OutPinState GPIO0,
                GPIO_OutPinState GPIO1,
                GPIO_OutPinState GPIO2,
                GPIO_OutPinState GPIO3,
                GPIO_OutPinState GPIO4,
                GPIO_OutPinState GPIO5,
                GPIO_OutPinState GPIO6,
                GPIO_OutPinState GPIO7,
                GPIO_OutPinState GPIO8,
                GPIO_OutPinState GPIO9,
                GPIO_OutPinState GPIO10,
                GPIO_OutPinState GPIO11,
                GPIO_OutPinState GPIO12
            );

        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aGPIO_WriteControl(
                int handle,
                GPIO_PinFunction GPIO0,
                GPIO_PinFunction GPIO1,
                GPIO_PinFunction GPIO2,
                GPIO_PinFunction GPIO3,
                GPIO_PinFunction GPIO4,
                GPIO_PinFunction GPIO5,
                GPIO_PinFunction GPIO6,
                GPIO_PinFunction GPIO7,
                GPIO_PinFunction GPIO8,
                GPIO_PinFunction GPIO9,
                GPIO_PinFunction GPIO10,
                GPIO_PinFunction GPIO11,
                GPIO_PinFunction GPIO12
            );

        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aGPIO_SetPort(int handle, byte GPIO_Port, GPIO_PinFunction func);

        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aI2C_Control(int handle, I2C_Speed Speed, I2C_AddressLength AddressLength, I2C_PullUps PullUps);

        /// <summary>
        /// The count is a byte, so an unchecked cast of a 300-byte length gives 44 and only 44
        /// bytes would be described; longer transfers have to be split by the caller.
        /// </summary>
        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aI2C_RawWrite(
            int handle,
            ushort I2C_Address,
            byte nBytes,
            [Out] byte[] Data
        );

        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aI2C_RawRead(
            int handle,
            ushort I2C_Address,
            byte nBytes,
            [Out] byte[] Data
        );

        /// <summary>
        /// The write and read counts are separate bytes, each limited to 255, and each must not
        /// exceed the length of its own array.
        /// </summary>
        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aI2C_BlockWriteBlockRead(
            int handle,
            ushort I2C_Address,
            byte nWriteBytes,
            [Out] byte[] WriteData,
            byte nReadBytes,
            [Out] byte[] ReadData
        );


        /// <summary>
        /// nBytes is a ushort here, allowing up to 65535, unlike the byte counts on the other
        /// transfer calls.
        /// </summary>
        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aI2C_InternalRead(
            int handle,
            ushort I2C_Address,
            ushort InternalAddress,
            byte IntAddrSize,
            ushort nBytes,
            [Out] byte[] Data
        );

        /// <summary>
        /// Nine arguments in a fixed order; the two divider values go as plain ints, and nothing on
        /// the managed side checks their range.
        /// </summary>
        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aSPI_Control(int handle, SPI_ClockPhase _SPI_ClockPhase, SPI_ClockPolarity _SPI_ClockPolarity, SPI_BitDirection _SPI_BitDirection, SPI_CharacterLength _SPI_CharacterLength, SPI_CSType _SPI_LatchType, SPI_CSPolarity _SPI_LatchPolarity, int _DividerHigh, int _DividerLow);

        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aSPI_WriteAndRead(
            int handle,
            byte nBytes,
            [Out] byte[] Data
        );

        /// <summary>
        /// Unlike u2aSPI_WriteAndRead, the count here is an int, so lengths above 255 need no cast
        /// on the managed side.
        /// </summary>
        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aSPI_WriteAndReadEx(
            int handle,
            SPI_SlaveSelect _SPI_SlaveSelect,
            int nBytes,
            [Out] byte[] data
        );


        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aSMBUS_Control(int handle, SMBus_Flags SMBUSFlags);

        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aSMBUS_WriteByte(
            int handle,
            ushort I2CSlaveAddress,
            byte CommandCode,
            byte data,
            SMBus_Flags SMBUSFlags
            );

        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aSMBUS_WriteBlock(
            int handle,
            ushort I2CSlaveAddress,
            byte CommandCode,
            byte nBytes,
            [Out] byte[] data,
            SMBus_Flags SMBUSFlags
            );

        /// <summary>
        /// No buffer is passed, so only the int return value comes back from this call.
        /// </summary>
        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aSMBUS_ReadByte(
            int handle,
            ushort I2CSlaveAddress,
            byte CommandCode,
            SMBus_Flags SMBUSFlags
            );

        /// <summary>
        /// Same limits as the block write: nBytes is at most 255, and data must hold at least
        /// nBytes bytes since only a pointer reaches native code.
        /// </summary>
        [DllImport("USB2ANY_64.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int u2aSMBUS_ReadBlock(
            int handle,
            ushort I2CSlaveAddress,
            byte CommandCode,
            byte nBytes,
            [Out] byte[] data,
            SMBus_Flags SMBUSFlags
            );

    }
}
