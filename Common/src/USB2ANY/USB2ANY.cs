/*
 * Provides the native call wrappers and the hardware-level helpers the protocol handlers use. Each
 * static U2A* wrapper forwards to U2A64 when Environment.Is64BitProcess is true and to U2A32
 * otherwise, and returns the native int result unchanged. The instance helpers in CONFIGURE
 * INTERFACE turn configs into native control calls and convert failing results into U2AERR named
 * by ErrorCode. Control calls fail on nonzero results and data calls on negative ones.
 * SPI_Configure and I2C_Configure also record the last applied config.
 */
using System;
using System.Security;
using System.Text;
using USBIO;

namespace USB2ANY
{
	public partial class USB2ANY : ICommunicationInterface, ISPISupported, II2CSupported, IGPIOSupported
	{
		#region HELPERS

		#region Windows interop declarations

		/// <summary>
		/// Writes the serial number of the controller at index into the builder;
		/// ListAvailableInterfaces calls it for each index after U2AFindControllers.
		/// </summary>
		internal static int U2AGetSerialNumber(int index, StringBuilder SerialNumber)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aGetSerialNumber(index, SerialNumber)
				: U2A32.u2aGetSerialNumber(index, SerialNumber);
		}

		/// <summary>
		/// Returns the number of attached controllers, or a negative error code.
		/// </summary>
		internal static int U2AFindControllers()
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aFindControllers()
				: U2A32.u2aFindControllers();
		}

		/// <summary>
		/// The serial is passed as ASCII bytes with a trailing NUL, so the native side gets a
		/// terminated C string.
		/// </summary>
		internal static int U2AOpen(string SerialNumber)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aOpen(Encoding.ASCII.GetBytes(SerialNumber + '\0'))
				: U2A32.u2aOpen(Encoding.ASCII.GetBytes(SerialNumber + '\0'));
		}

		internal static int U2AClose(int handle)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aClose(handle)
				: U2A32.u2aClose(handle);
		}

		internal static int U2ALED_WriteControl(int handle, LED LEDState)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aLED_WriteControl(handle, LEDState)
				: U2A32.u2aLED_WriteControl(handle, LEDState);
		}

		/// <summary>
		/// Identify uses this to switch between the steady and blinking LED patterns.
		/// </summary>
		internal static int U2ALED_SetState(int handle, LEDState ledState, BlinkCode blinkCode)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aLED_SetState(handle, ledState, blinkCode)
				: U2A32.u2aLED_SetState(handle, ledState, blinkCode);
		}

		/// <summary>
		/// Called by I2C_Configure and SMBus_Configure to switch the 3.3 V supply on, passing the
		/// Ignore values for the other two rails.
		/// </summary>
		internal static int U2APower_Enable(int handle, Power_3V3 power_3V3, Power_5V0 power_5V0, Power_ADJ power_Adj)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aPower_Enable(handle, power_3V3, power_5V0, power_Adj)
				: U2A32.u2aPower_Enable(handle, power_3V3, power_5V0, power_Adj);
		}

		#region GPIO

		internal static int U2AGPIO_ReadPort(int handle, byte GPIO_Port)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aGPIO_ReadPort(handle, GPIO_Port)
				: U2A32.u2aGPIO_ReadPort(handle, GPIO_Port);
		}

		/// <summary>
		/// Fills data with nBytes pin states; GPIO_Get asks for all 13 pins.
		/// </summary>
		internal static int U2AGPIO_ReadState(int handle, byte nBytes, byte[] data)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aGPIO_ReadState(handle, nBytes, data)
				: U2A32.u2aGPIO_ReadState(handle, nBytes, data);
		}

		internal static int U2AGPIO_WritePort(int handle, byte GPIO_Port, byte state)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aGPIO_WritePort(handle, GPIO_Port, state)
				: U2A32.u2aGPIO_WritePort(handle, GPIO_Port, state);
		}

		/// <summary>
		/// Takes one output state per pin, GPIO0 to GPIO12, matching the 13 pins GPIO_Count
		/// reports.
		/// </summary>
		internal static int U2AGPIO_WriteState(int handle,
			GPIO_OutPinState GPIO0, GPIO_OutPinState GPIO1, GPIO_OutPinState GPIO2, GPIO_OutPinState GPIO3,
			GPIO_OutPinState GPIO4, GPIO_OutPinState GPIO5, GPIO_OutPinState GPIO6, GPIO_OutPinState GPIO7,
			GPIO_OutPinState GPIO8, GPIO_OutPinState GPIO9, GPIO_OutPinState GPIO10, GPIO_OutPinState GPIO11,
			GPIO_OutPinState GPIO12)
		{
			return (Environment.Is64BitProcess)?
				U2A64.u2aGPIO_WriteState(handle,
					GPIO0, GPIO1, GPIO2, GPIO3, GPIO4, GPIO5, GPIO6, GPIO7, GPIO8, GPIO9, GPIO10, GPIO11, GPIO12):
				U2A32.u2aGPIO_WriteState(handle,
					GPIO0, GPIO1, GPIO2, GPIO3, GPIO4, GPIO5, GPIO6, GPIO7, GPIO8, GPIO9, GPIO10, GPIO11, GPIO12);
		}

		/// <summary>
		/// Takes one pin function per pin, GPIO0 to GPIO12; GPIO_Set and GPIO_Reset fill all 13.
		/// </summary>
		internal static int U2AGPIO_WriteControl(int handle,
			GPIO_PinFunction GPIO0, GPIO_PinFunction GPIO1, GPIO_PinFunction GPIO2, GPIO_PinFunction GPIO3,
			GPIO_PinFunction GPIO4, GPIO_PinFunction GPIO5, GPIO_PinFunction GPIO6, GPIO_PinFunction GPIO7,
			GPIO_PinFunction GPIO8, GPIO_PinFunction GPIO9, GPIO_PinFunction GPIO10, GPIO_PinFunction GPIO11,
			GPIO_PinFunction GPIO12)
		{
			return (Environment.Is64BitProcess)?
				U2A64.u2aGPIO_WriteControl(handle,
					GPIO0, GPIO1, GPIO2, GPIO3, GPIO4, GPIO5, GPIO6, GPIO7, GPIO8, GPIO9, GPIO10, GPIO11, GPIO12):
				U2A32.u2aGPIO_WriteControl(handle,
					GPIO0, GPIO1, GPIO2, GPIO3, GPIO4, GPIO5, GPIO6, GPIO7, GPIO8, GPIO9, GPIO10, GPIO11, GPIO12);
		}
		internal static int U2AGPIO_SetPort(int handle, byte GPIO_Port, GPIO_PinFunction func)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aGPIO_SetPort(handle, GPIO_Port, func)
				: U2A32.u2aGPIO_SetPort(handle, GPIO_Port, func);
		}

		#endregion GPIO

		#region I2C

		/// <summary>
		/// Sets the I2C speed, address length and pull-ups; I2C_Configure, SMBus_Configure and
		/// SMBus_Scan all call it.
		/// </summary>
		internal static int U2AI2C_Control(int handle, I2C_Speed Speed, I2C_AddressLength AddressLength, I2C_PullUps PullUps)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aI2C_Control(handle, Speed, AddressLength, PullUps)
				: U2A32.u2aI2C_Control(handle, Speed, AddressLength, PullUps);
		}

		internal static int U2AI2C_RawWrite(int handle, ushort I2C_Address, byte nBytes, byte[] Data)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aI2C_RawWrite(handle, I2C_Address, nBytes, Data)
				: U2A32.u2aI2C_RawWrite(handle, I2C_Address, nBytes, Data);
		}

		/// <summary>
		/// A one-byte raw read through this wrapper is how both scan methods probe an address.
		/// </summary>
		internal static int U2AI2C_RawRead(int handle, ushort I2C_Address, byte nBytes, byte[] Data)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aI2C_RawRead(handle, I2C_Address, nBytes, Data)
				: U2A32.u2aI2C_RawRead(handle, I2C_Address, nBytes, Data);
		}

		/// <summary>
		/// Writes nWriteBytes and then reads nReadBytes in a single native call.
		/// </summary>
		internal static int U2AI2C_BlockWriteBlockRead(int handle, ushort I2C_Address,
			byte nWriteBytes, byte[] WriteData, byte nReadBytes, byte[] ReadData)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aI2C_BlockWriteBlockRead(handle, I2C_Address, nWriteBytes, WriteData, nReadBytes, ReadData)
				: U2A32.u2aI2C_BlockWriteBlockRead(handle, I2C_Address, nWriteBytes, WriteData, nReadBytes, ReadData);
		}

		/// <summary>
		/// Reads after sending an internal register address of IntAddrSize bytes; I2C_Read reaches
		/// it through I2C_WriteThenRead.
		/// </summary>
		internal static int U2AI2C_InternalRead(int handle, ushort I2C_Address, ushort InternalAddress, byte IntAddrSize, ushort nBytes, byte[] Data)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aI2C_InternalRead(handle, I2C_Address, InternalAddress, IntAddrSize, nBytes, Data)
				: U2A32.u2aI2C_InternalRead(handle, I2C_Address, InternalAddress, IntAddrSize, nBytes, Data);
		}

		#endregion I2C

		#region SPI

		/// <summary>
		/// The clock is given as a divider split into a high byte and a low byte, as SPI_Configure
		/// computes it.
		/// </summary>
		internal static int U2ASPI_Control(int handle,
			SPI_ClockPhase _SPI_ClockPhase, SPI_ClockPolarity _SPI_ClockPolarity, SPI_BitDirection _SPI_BitDirection,
			SPI_CharacterLength _SPI_CharacterLength, SPI_CSType _SPI_LatchType, SPI_CSPolarity _SPI_LatchPolarity,
			int _DividerHigh, int _DividerLow)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aSPI_Control(handle, _SPI_ClockPhase, _SPI_ClockPolarity, _SPI_BitDirection, _SPI_CharacterLength,
					_SPI_LatchType, _SPI_LatchPolarity, _DividerHigh, _DividerLow)
				: U2A32.u2aSPI_Control(handle, _SPI_ClockPhase, _SPI_ClockPolarity, _SPI_BitDirection, _SPI_CharacterLength,
					_SPI_LatchType, _SPI_LatchPolarity, _DividerHigh, _DividerLow);
		}

		/// <summary>
		/// The exchange used when the select is SPI_GPIO6; the same buffer carries the bytes sent
		/// and the bytes received.
		/// </summary>
		internal static int U2ASPI_WriteAndRead(int handle, byte nBytes, byte[] Data)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aSPI_WriteAndRead(handle, nBytes, Data)
				: U2A32.u2aSPI_WriteAndRead(handle, nBytes, Data);
		}

		/// <summary>
		/// The exchange used for every other chip select, named through _SPI_SlaveSelect.
		/// </summary>
		internal static int U2ASPI_WriteAndReadEx(int handle, SPI_SlaveSelect _SPI_SlaveSelect, int nBytes, byte[] data)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aSPI_WriteAndReadEx(handle, _SPI_SlaveSelect, nBytes, data)
				: U2A32.u2aSPI_WriteAndReadEx(handle, _SPI_SlaveSelect, nBytes, data);
		}

		#endregion SPI

		#region SMBus

		/// <summary>
		/// Applies SMBus flags; SMBus_Configure calls it after setting up the I2C side.
		/// </summary>
		internal static int U2ASMBUS_Control(int handle, SMBus_Flags SMBUSFlags)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aSMBUS_Control(handle, SMBUSFlags)
				: U2A32.u2aSMBUS_Control(handle, SMBUSFlags);
		}

		internal static int U2ASMBUS_WriteByte(int handle, ushort I2CSlaveAddress, byte CommandCode, byte data, SMBus_Flags SMBUSFlags)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aSMBUS_WriteByte(handle, I2CSlaveAddress, CommandCode, data, SMBUSFlags)
				: U2A32.u2aSMBUS_WriteByte(handle, I2CSlaveAddress, CommandCode, data, SMBUSFlags);
		}

		/// <summary>
		/// The int result carries the byte read when it is not negative.
		/// </summary>
		internal static int U2ASMBUS_ReadByte(int handle, ushort I2CSlaveAddress, byte CommandCode, SMBus_Flags SMBUSFlags)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aSMBUS_ReadByte(handle, I2CSlaveAddress, CommandCode, SMBUSFlags)
				: U2A32.u2aSMBUS_ReadByte(handle, I2CSlaveAddress, CommandCode, SMBUSFlags);
		}

		internal static int U2ASMBUS_WriteBlock(int handle, ushort I2CSlaveAddress, byte CommandCode, byte nBytes, byte[] data, SMBus_Flags SMBUSFlags)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aSMBUS_WriteBlock(handle, I2CSlaveAddress, CommandCode, nBytes, data, SMBUSFlags)
				: U2A32.u2aSMBUS_WriteBlock(handle, I2CSlaveAddress, CommandCode, nBytes, data, SMBUSFlags);
		}

		internal static int U2ASMBUS_ReadBlock(int handle, ushort I2CSlaveAddress, byte CommandCode, byte nBytes, byte[] data, SMBus_Flags SMBUSFlags)
		{
			return (Environment.Is64BitProcess)
				? U2A64.u2aSMBUS_ReadBlock(handle, I2CSlaveAddress, CommandCode, nBytes, data, SMBUSFlags)
				: U2A32.u2aSMBUS_ReadBlock(handle, I2CSlaveAddress, CommandCode, nBytes, data, SMBUSFlags);
		}
		#endregion SMBus
		#endregion
		#endregion

		#region CONFIGURE INTERFACE

		/// <summary>
		/// Applies an SPI config. The clock divider is 24 MHz divided by ClockRateHz, split into
		/// high and low bytes. Example: 1000000 Hz gives div 24, high byte 0 and low byte 24. On
		/// success SPI is marked configured and the config becomes LastSPICfg, which the transfer
		/// loops compare against.
		/// </summary>
		internal U2AERR SPI_Configure(SPI_Config config)
		{
			var div = 24000000 / config.ClockRateHz;
			var divHigh = (div >> 8) & 0xFF;
			var divLow = (div >> 0) & 0xFF;
			var res = U2ASPI_Control(_handle, config.CPHA, config.CPOL, config.ENDIANNESS, config.BYTESIZE, config.CSTYPE, config.CSPOL, divHigh, divLow);
			// A nonzero control result counts as an error here, unlike the data calls, which fail
			// only on negative results.
			if( res != 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			_SPI_Configured = true;
			LastSPICfg = config;
			return U2AERR.OK;
		}

		/// <summary>
		/// OWI runs on the SPI port in a fixed mode: capture on the leading edge, idle low, MSB
		/// first and 8-bit characters. Only the chip select and the clock come from the config.
		/// Success marks OWI as configured.
		/// </summary>
		internal U2AERR SPI_Configure(OWI_Config config)
		{
			var div = 24000000 / config.ClockRateHz;
			var divHigh = (div >> 8) & 0xFF;
			var divLow = (div >> 0) & 0xFF;
			var res = U2ASPI_Control(_handle,
				SPI_ClockPhase.SPI_Capture_On_Leading_Edge,
				SPI_ClockPolarity.SPI_Inactive_State_Low,
				SPI_BitDirection.SPI_MSB_First,
				SPI_CharacterLength.SPI_8_Bit,
				config.CSTYPE, config.CSPOL, divHigh, divLow);
			if (res != 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			_OWI_Configured = true;
			return U2AERR.OK;
		}

		/// <summary>
		/// The bus address is cast straight to SPI_SlaveSelect. SPI_GPIO6 uses the plain exchange,
		/// and any other value uses the Ex call with that select. The same buffer is used for
		/// sending and receiving, which SPI_Read and OWI_Read depend on.
		/// </summary>
		internal U2AERR SPI_WriteAndRead(uint busAddress, byte byteCount, byte[] data)
		{
			var sl = (SPI_SlaveSelect)busAddress;
			var res = sl == SPI_SlaveSelect.SPI_GPIO6
				? U2ASPI_WriteAndRead(_handle, byteCount, data)
				: U2ASPI_WriteAndReadEx(_handle, sl, byteCount, data);
			if (res < 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			return new U2AERR(USBIO.ReturnStatus.OK, null);
		}

		/// <summary>
		/// With pull-ups on, the 3.3 V rail is enabled before the I2C control call, and a failure
		/// there stops before the bus settings change. LastI2CCfg is updated only after both calls
		/// succeed.
		/// </summary>
		internal U2AERR I2C_Configure(I2C_Config cfg)
		{
			int res;
			if (cfg.Pullups == I2C_PullUps.I2C_PullUps_ON)
			{
				res = U2APower_Enable(_handle, Power_3V3.Power_3V3_ON, Power_5V0.Power_5V0_Ignore, Power_ADJ.Power_ADJ_Ignore);
				if (res != 0)
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
				}
			}
			res = U2AI2C_Control(_handle, cfg.ClockRate, cfg.BusAddressLength, cfg.Pullups);
			if (res != 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			LastI2CCfg = cfg;
			return U2AERR.OK;
		}

		/// <summary>
		/// Raw write of numBytes bytes from data; I2C_Write's groups reach the device through this
		/// call.
		/// </summary>
		internal U2AERR I2C_Write(ushort busAddress, byte numBytes, byte[] data)
		{
			var res = U2AI2C_RawWrite(_handle, busAddress, numBytes, data);
			if (res < 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			return U2AERR.OK;
		}

		internal U2AERR I2C_Read(ushort busAddress, byte numBytes, byte[] data)
		{
			var res = U2AI2C_RawRead(_handle, busAddress, numBytes, data);
			if (res < 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			return U2AERR.OK;
		}

		/// <summary>
		/// Writes writeData and then reads into readData in one native transaction.
		/// </summary>
		internal U2AERR I2C_WriteThenRead(ushort busAddress, byte numWriteBytes, byte[] writeData, byte numReadBytes, byte[] readData)
		{
			var res = U2AI2C_BlockWriteBlockRead(_handle, busAddress, numWriteBytes, writeData, numReadBytes, readData);
			if (res < 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			return U2AERR.OK;
		}

		/// <summary>
		/// With internalAddressBytes 0, no register address is sent and a plain read is done.
		/// Otherwise internalAddress is sent as internalAddressBytes bytes before reading nBytes
		/// into data.
		/// </summary>
		internal U2AERR I2C_WriteThenRead(ushort busAddress, ushort internalAddress, byte internalAddressBytes, byte nBytes, byte[] data)
		{
			int res;
			if (internalAddressBytes == 0)
			{
				res = U2AI2C_RawRead(_handle, busAddress, nBytes, data);
			}
			else
			{
				res = U2AI2C_InternalRead(_handle, busAddress, internalAddress, internalAddressBytes, nBytes, data);
			}
			if (res < 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			return U2AERR.OK;
		}

		/// <summary>
		/// Enables the 3.3 V rail, sets the I2C side to 400 kHz, 7-bit addresses and pull-ups, then
		/// applies the config's SMBus flags. The first two steps fail on any nonzero result, the
		/// last only on a negative one.
		/// </summary>
		internal U2AERR SMBus_Configure(SMBus_Config cfg)
		{
			var res = U2APower_Enable(_handle, Power_3V3.Power_3V3_ON, Power_5V0.Power_5V0_Ignore, Power_ADJ.Power_ADJ_Ignore);
			if (res != 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}

			res = U2AI2C_Control(_handle, I2C_Speed.I2C_400kHz, I2C_AddressLength.I2C_7Bits, I2C_PullUps.I2C_PullUps_ON);
			if (res != 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}

			res = U2ASMBUS_Control(_handle, cfg.Flags);
			if (res < 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			return U2AERR.OK;
		}

		/// <summary>
		/// Sends the register with bit 7 set as the command code, together with the low byte of
		/// data. Example: register 0x05 becomes command 0x85.
		/// </summary>
		internal U2AERR SMBus_WriteByte(ushort busAddress, uint address, ulong data, SMBus_Flags flags)
		{
			var res = U2ASMBUS_WriteByte(_handle, busAddress, (byte)(0x80 | address), (byte)data, flags);
			if (res < 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			return U2AERR.OK;
		}

		/// <summary>
		/// A non-negative native result is the byte read and is stored into data. The command code
		/// has bit 7 set, as in SMBus_WriteByte.
		/// </summary>
		internal U2AERR SMBus_ReadByte(ushort busAddress, uint address, ref ulong data, SMBus_Flags flags)
		{
			var res = U2ASMBUS_ReadByte(_handle, busAddress, (byte)(0x80 | address), flags);
			if (res < 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			data = (ulong)res;
			return U2AERR.OK;
		}

		/// <summary>
		/// The register is cut to a byte and used as the command code without setting bit 7; the
		/// buffer length gives the block size.
		/// </summary>
		internal U2AERR SMBus_WriteBlock(ushort busAddress, uint address, byte[] data, SMBus_Flags flags)
		{
			var res = U2ASMBUS_WriteBlock(_handle, busAddress, (byte)address, (byte)data.Length, data, flags);
			if (res < 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			return U2AERR.OK;
		}

		/// <summary>
		/// Requests data.Length bytes; SMBus_Read sizes the buffer one byte larger than its group.
		/// </summary>
		internal U2AERR SMBus_ReadBlock(ushort busAddress, uint address, byte[] data, SMBus_Flags flags)
		{
			var res = U2ASMBUS_ReadBlock(_handle, busAddress, (byte)address, (byte)data.Length, data, flags);
			if (res < 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			return U2AERR.OK;
		}
		#endregion
	}
}
