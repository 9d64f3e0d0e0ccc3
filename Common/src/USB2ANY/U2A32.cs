/*
 * Declares the native entry points of USB2ANY_32.dll so managed code can call them directly:
 * controller discovery, serial lookup, open and close, then LED, power, GPIO, I2C, SPI and SMBus
 * control and transfers. Every call from u2aClose down takes an int handle as its first argument,
 * and each returns the native int result unchecked. The upper group uses runtime DllImport
 * marshalling; the lower group uses LibraryImport, whose marshalling code is generated at compile
 * time, which is why the class and those methods are partial.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace USB2ANY
{
    internal static partial class U2A32
    {
        /// <summary>
        /// A bare file name, so the library is found through the normal native search path; the
        /// entry points carry x86 stdcall decoration, so only a 32-bit process can bind them.
        /// </summary>
        const string dllPath = "USB2ANY_32.dll";


        [DllImport(dllPath, EntryPoint = "_u2aGetSerialNumber@8", CharSet = CharSet.Unicode)]
        internal static extern int u2aGetSerialNumber(int index, StringBuilder SerialNumber);

        [DllImport(dllPath, EntryPoint = "_u2aFindControllers@0", ExactSpelling = true)]
        internal static extern int u2aFindControllers();

        [DllImport(dllPath, EntryPoint = "_u2aOpen@4", ExactSpelling = true)]
        internal static extern int u2aOpen(byte[] SerialNumber);

        [DllImport(dllPath, EntryPoint = "_u2aClose@4", ExactSpelling = true)]
        internal static extern int u2aClose(int handle);

        [DllImport(dllPath, EntryPoint = "_u2aLED_WriteControl@8", ExactSpelling = true)]
        internal static extern int u2aLED_WriteControl(int handle, LED LEDState);

        [DllImport(dllPath, EntryPoint = "_u2aLED_SetState@12", ExactSpelling = true)]
        internal static extern int u2aLED_SetState(int handle, LEDState state, BlinkCode code);

        [DllImport(dllPath, EntryPoint = "_u2aPower_Enable@16", ExactSpelling = true)]
        internal static extern int u2aPower_Enable(int handle, Power_3V3 power_3V3, Power_5V0 power_5V0, Power_ADJ power_Adj);

        [DllImport(dllPath, EntryPoint = "_u2aGPIO_ReadPort@8", ExactSpelling = true)]
        internal static extern int u2aGPIO_ReadPort(int handle, byte GPIO_Port);

        [DllImport(dllPath, EntryPoint = "_u2aGPIO_WritePort@12", ExactSpelling = true)]
        internal static extern int u2aGPIO_WritePort(int handle, byte GPIO_Port, byte state);

        [DllImport(dllPath, EntryPoint = "_u2aGPIO_WriteState@56", ExactSpelling = true)]
        internal static extern int u2aGPIO_WriteState(int handle, GPIO_OutPinState GPIO0, GPIO_OutPinState GPIO1, GPIO_OutPinState GPIO2, GPIO_OutPinState GPIO3, GPIO_OutPinState GPIO4, GPIO_OutPinState GPIO5, GPIO_OutPinState GPIO6, GPIO_OutPinState GPIO7, GPIO_OutPinState GPIO8, GPIO_OutPinState GPIO9, GPIO_OutPinState GPIO10, GPIO_OutPinState GPIO11, GPIO_OutPinState GPIO12);

        [DllImport(dllPath, EntryPoint = "_u2aGPIO_WriteControl@56", ExactSpelling = true)]
        internal static extern int u2aGPIO_WriteControl(int handle, GPIO_PinFunction GPIO0, GPIO_PinFunction GPIO1, GPIO_PinFunction GPIO2, GPIO_PinFunction GPIO3, GPIO_PinFunction GPIO4, GPIO_PinFunction GPIO5, GPIO_PinFunction GPIO6, GPIO_PinFunction GPIO7, GPIO_PinFunction GPIO8, GPIO_PinFunction GPIO9, GPIO_PinFunction GPIO10, GPIO_PinFunction GPIO11, GPIO_PinFunction GPIO12);

        [DllImport(dllPath, EntryPoint = "_u2aGPIO_SetPort@12", ExactSpelling = true)]
        internal static extern int u2aGPIO_SetPort(int handle, byte GPIO_Port, GPIO_PinFunction func);

        [DllImport(dllPath, EntryPoint = "_u2aI2C_Control@16", ExactSpelling = true)]
        internal static extern int u2aI2C_Control(int handle, I2C_Speed Speed, I2C_AddressLength AddressLength, I2C_PullUps PullUps);

        [DllImport(dllPath, EntryPoint = "_u2aSPI_Control@36", ExactSpelling = true)]
        internal static extern int u2aSPI_Control(int handle, SPI_ClockPhase _SPI_ClockPhase, SPI_ClockPolarity _SPI_ClockPolarity, SPI_BitDirection _SPI_BitDirection, SPI_CharacterLength _SPI_CharacterLength, SPI_CSType _SPI_LatchType, SPI_CSPolarity _SPI_LatchPolarity, int _DividerHigh, int _DividerLow);

        [DllImport(dllPath, EntryPoint = "_u2aSMBUS_Control@8", ExactSpelling = true)]
        internal static extern int u2aSMBUS_Control(int handle, SMBus_Flags SMBUSFlags);

        [DllImport(dllPath, EntryPoint = "_u2aSMBUS_WriteByte@20", ExactSpelling = true)]
        internal static extern int u2aSMBUS_WriteByte(int handle, UInt16 I2CSlaveAddress, byte CommandCode, byte data, SMBus_Flags SMBUSFlags);

        [DllImport(dllPath, EntryPoint = "_u2aSMBUS_ReadByte@16", ExactSpelling = true)]
        internal static extern int u2aSMBUS_ReadByte(int handle, UInt16 I2CSlaveAddress, byte CommandCode, SMBus_Flags SMBUSFlags);


        /// <summary>
        /// The unsafe modifier lets the generated code use pointers, so the project must allow
        /// unsafe blocks. SizeParamIndex is zero-based and names the parameter holding the element
        /// count: here 1, which is nBytes.
        /// </summary>
        [LibraryImport(dllPath, EntryPoint = "_u2aGPIO_ReadState@12")]
        internal static unsafe partial int u2aGPIO_ReadState(int handle, byte nBytes, [MarshalAs(UnmanagedType.LPArray, SizeConst = 2, SizeParamIndex = 1), Out] byte[] data);

        [LibraryImport(dllPath, EntryPoint = "_u2aI2C_RawWrite@16")]
        internal static unsafe partial int u2aI2C_RawWrite(int handle, UInt16 I2C_Address, byte nBytes, [MarshalAs(UnmanagedType.LPArray, SizeConst = 2, SizeParamIndex = 2), Out] byte[] Data);

        [LibraryImport(dllPath, EntryPoint = "_u2aI2C_RawRead@16")]
        internal static unsafe partial int u2aI2C_RawRead(int handle, UInt16 I2C_Address, byte nBytes, [MarshalAs(UnmanagedType.LPArray, SizeConst = 2, SizeParamIndex = 2), Out] byte[] Data);

        /// <summary>
        /// The two arrays take their counts from different parameters: index 2 (nWriteBytes) for
        /// WriteData and index 4 (nReadBytes) for ReadData.
        /// </summary>
        [LibraryImport(dllPath, EntryPoint = "_u2aI2C_BlockWriteBlockRead@24")]
        internal static unsafe partial int u2aI2C_BlockWriteBlockRead(int handle, UInt16 I2C_Address, byte nWriteBytes, [MarshalAs(UnmanagedType.LPArray, SizeConst = 2, SizeParamIndex = 2), Out] byte[] WriteData, byte nReadBytes, [MarshalAs(UnmanagedType.LPArray, SizeConst = 2, SizeParamIndex = 4), Out] byte[] ReadData);

        [LibraryImport(dllPath, EntryPoint = "_u2aI2C_InternalRead@24")]
        internal static unsafe partial int u2aI2C_InternalRead(int handle, UInt16 I2C_Address, UInt16 InternalAddress, byte IntAddrSize, UInt16 nBytes, [MarshalAs(UnmanagedType.LPArray, SizeConst = 2, SizeParamIndex = 4), Out] byte[] Data);

        [LibraryImport(dllPath, EntryPoint = "_u2aSPI_WriteAndRead@12")]
        internal static unsafe partial int u2aSPI_WriteAndRead(int handle, byte nBytes, [MarshalAs(UnmanagedType.LPArray, SizeConst = 2, SizeParamIndex = 1), Out] byte[] Data);

        /// <summary>
        /// Unlike u2aSPI_WriteAndRead, the count here is an int at index 2, after the slave-select
        /// value.
        /// </summary>
        [LibraryImport(dllPath, EntryPoint = "_u2aSPI_WriteAndReadEx@16")]
        internal static unsafe partial int u2aSPI_WriteAndReadEx(int handle, SPI_SlaveSelect _SPI_SlaveSelect, int nBytes, [MarshalAs(UnmanagedType.LPArray, SizeConst = 2, SizeParamIndex = 2), Out] byte[] Data);

        [LibraryImport(dllPath, EntryPoint = "_u2aSMBUS_WriteBlock@24")]
        internal static unsafe partial int u2aSMBUS_WriteBlock(int handle, UInt16 I2CSlaveAddress, byte CommandCode, byte nBytes, [MarshalAs(UnmanagedType.LPArray, SizeConst = 2, SizeParamIndex = 3), Out] byte[] Data, SMBus_Flags SMBUSFlags);

        [LibraryImport(dllPath, EntryPoint = "_u2aSMBUS_ReadBlock@24")]
        internal static unsafe partial int u2aSMBUS_ReadBlock(int handle, UInt16 I2CSlaveAddress, byte CommandCode, byte nBytes, [MarshalAs(UnmanagedType.LPArray, SizeConst = 2, SizeParamIndex = 3), Out] byte[] Data, SMBus_Flags SMBUSFlags);

    }
}
