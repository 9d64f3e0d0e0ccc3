using USBIO;
using Pages;
using Xunit;
using U2A = USB2ANY.USB2ANY;

namespace Tests;

// USB2ANY through Dispatch, as the app drives it, on the adapter stand-in (stubs/USB2ANY, built as USB2ANY_64.dll).
public class Usb2AnyTests : IDisposable
{
	readonly ICommunicationInterface ci;

	public Usb2AnyTests()
	{
		// Exactly one adapter must be attached.
		Assert.Equal(ReturnStatus.OK, U2A.ListAvailableInterfaces(out var found).Status);
		Assert.Equal(ReturnStatus.OK, U2A.Open(Assert.Single(found).SerialNumber, out ci).Status);
	}

	/// <summary>
	/// xUnit makes an instance per test, so each test opens and closes its own connection.
	/// </summary>
	public void Dispose() => Assert.Equal(ReturnStatus.OK, ci.Dispatch(new MessageBase(1, MessageCommand.GENERAL_CLOSE)).Status);

	IReturnMessage Configure(MessageCommand command, IOProtocol protocol, uint busAddress, Dictionary<string, string> config) =>
		ci.Dispatch(new ConfigureProtocolMessage(1, command, protocol, 0, busAddress, 0, config));

	RegisterIOMessage Transfer(MessageCommand command, IOProtocol protocol, uint busAddress, uint[] addresses, ulong[] data)
	{
		var m = new RegisterIOMessage(1, command, protocol, 0, busAddress, addresses, data);
		var r = ci.Dispatch(m);
		Assert.True(r.Status == ReturnStatus.OK, r.Message);
		Assert.Equal((uint)addresses.Length, m.Processed);
		return m;
	}

	// the SPI configs of the test profile's I/O config, sent as IOController.Connect sends them
	IOControllerRoutingEntry ConfigureSpi(Device d)
	{
		d.ReadIOConfigsSections(false);
		var spi = d.IOConfigs["SPI"];
		for (int i = 0; i < spi.Configs.Length; i++)
		{
			// Index i puts each [IOCONFIGS.SPI.n] in its own slot.
			Assert.Equal(ReturnStatus.OK, ci.Dispatch(new ConfigureProtocolMessage(1, MessageCommand.PROTOCOL_SET, spi.Protocol, spi.Bus, spi.BusAddress, i, spi.Configs[i])).Status);
		}
		return spi;
	}

	void WriteThenReadBack(IOProtocol protocol, uint busAddress, uint[] addresses, ulong[] values)
	{
		Transfer(MessageCommand.PROTOCOL_WRITE, protocol, busAddress, addresses, values);
		var read = Transfer(MessageCommand.PROTOCOL_READ, protocol, busAddress, addresses, new ulong[addresses.Length]);
		// The read buffer starts zeroed, so matching values come from the adapter.
		Assert.Equal(values, read.Data);
	}

	[Theory]
	[InlineData(6u)] // the default chip select (u2aSPI_WriteAndRead)
	[InlineData(8u)] // another GPIO as chip select (u2aSPI_WriteAndReadEx)
	public void SpiRegistersWrittenAreReadBack(uint chipSelect)
	{
		Assert.Equal(ReturnStatus.OK, Configure(MessageCommand.PROTOCOL_SET, IOProtocol.SPI, chipSelect, new() { ["WRITE_MASK_AND"] = "0xFFFF" }).Status);
		// 20 registers of 3 bytes each: more than one 48-byte packet
		var addresses = Enumerable.Range(0, 20).Select(i => (uint)(i * 5)).ToArray();
		// Each value is 0xA000 + 7 * address + chip select, distinct per address and per case, and
		// at most 0xA000 + 665 + 8 = 0xA2A1, within 16 bits. 20 registers of 3 bytes is 60 bytes.
		WriteThenReadBack(IOProtocol.SPI, chipSelect, addresses, addresses.Select(a => 0xA000UL + a * 7 + chipSelect).ToArray());
	}

	[Theory]
	[InlineData("Ascending")] // runs of addresses in one transaction
	[InlineData("Disabled")]  // one transaction per address
	public void I2cRegistersWrittenAreReadBack(string multiByteMode)
	{
		// 0x110-0x112 is a run, 0x140 a lone address. The last value is the mode name's length, 9
		// or 8, so the cases write different data.
		Assert.Equal(ReturnStatus.OK, Configure(MessageCommand.PROTOCOL_SET, IOProtocol.I2C, 0x64, new() { ["MULTI_BYTE_MODE"] = multiByteMode }).Status);
		WriteThenReadBack(IOProtocol.I2C, 0x64, [0x110, 0x111, 0x112, 0x140], [0x11, 0x22, 0x33, (ulong)multiByteMode.Length]);
	}

	[Fact]
	public void SmbusRegistersWrittenAreReadBack()
	{
		// a run of addresses goes as a block, a lone address as a byte
		Assert.Equal(ReturnStatus.OK, Configure(MessageCommand.PROTOCOL_SET, IOProtocol.SMBus, 0x30, new() { ["ADDRESSES"] = "0", ["ROWCOUNTS"] = "128" }).Status);
		// ROWCOUNTS 128 covers 0-127: 1-3 go as a block, 9 as a byte.
		WriteThenReadBack(IOProtocol.SMBus, 0x30, [1, 2, 3, 9], [0xA1, 0xB2, 0xC3, 0xD4]);
	}

	// Write All / Read All: one message across the test profile's two SPI configs (24-bit frames for R0-R3, 16-bit
	// frames with another chip-select type for R4-R7), configured as IOController.Connect does
	[Fact]
	public void OneMessageAcrossTwoSpiConfigsIsReadBack()
	{
		var spi = ConfigureSpi(TestProfile.Load());
		// R0-R3 values fit 16 bits, R4-R7 values 8 bits.
		WriteThenReadBack(IOProtocol.SPI, spi.BusAddress, [0, 1, 2, 3, 4, 5, 6, 7], [0x1234, 0xBEEF, 0x0F0F, 0x7, 0x11, 0x22, 0x33, 0x44]);
	}

	[Fact]
	public void GpioPinsSetAreReadBack()
	{
		// Pin 8 is an input with pull-up and reads High; NoChange sets no output state.
		var set = new WriteGPIOMessage(1, MessageCommand.GPIO_SET, [3, 7, 8],
			[GPIOMode.OutputPushPull, GPIOMode.OutputPushPull, GPIOMode.InputPullup], [GPIOState.High, GPIOState.Low, GPIOState.NoChange]);
		Assert.Equal(ReturnStatus.OK, ci.Dispatch(set).Status);
		// Asked in another order than set: states answer in the order asked.
		var get = new ReadGPIOMessage(1, MessageCommand.GPIO_GET, [8, 3, 7]);
		Assert.Equal(ReturnStatus.OK, ci.Dispatch(get).Status);
		Assert.Equal([GPIOState.High, GPIOState.High, GPIOState.Low], get.GPIOStates);
	}

	[Fact]
	public void GpioOnAnSpiPinIsRefusedOnceSpiIsConfigured()
	{
		// SPI on chip select 6 takes pin 5, so GPIO can no longer drive it.
		Assert.Equal(ReturnStatus.OK, Configure(MessageCommand.PROTOCOL_SET, IOProtocol.SPI, 6, new()).Status);
		var set = new WriteGPIOMessage(1, MessageCommand.GPIO_SET, [5], [GPIOMode.OutputPushPull], [GPIOState.High]);
		Assert.Equal(ReturnStatus.ERR_PIN_CONFLICT, ci.Dispatch(set).Status);
	}

	/// <summary>
	/// SPI: 65 bits, a 366 Hz clock. I2C: 9 transaction bytes, 0 data bytes. OWI: 49 bits.
	/// </summary>
	[Theory]
	[InlineData(IOProtocol.SPI, "TRANSACTION_BITS", "65")]
	[InlineData(IOProtocol.SPI, "CLOCK_RATE_HZ", "366")]
	[InlineData(IOProtocol.I2C, "TRANSACTION_BYTES", "9")]
	[InlineData(IOProtocol.I2C, "DATA_BYTES", "0")]
	[InlineData(IOProtocol.OWI, "TRANSACTION_BITS", "49")] // one byte a bit: no more than a 48-byte packet
	public void ConfigValueOutOfRangeIsRefusedAndNotKept(IOProtocol protocol, string key, string value)
	{
		var r = Configure(MessageCommand.PROTOCOL_SET, protocol, 0x64, new() { [key] = value });
		Assert.Equal(ReturnStatus.ERR_VALUE_RANGE, r.Status);
		Assert.Contains(key, r.Message);
		// A refused config is not kept: the protocol stays unconfigured.
		Assert.Equal(ReturnStatus.ERR_NOT_CONFIGURED, Configure(MessageCommand.PROTOCOL_GET, protocol, 0x64, new()).Status);
	}

	[Theory]
	[InlineData(IOProtocol.SPI, "CLOCK_RATE_HZ", "2000000")]
	[InlineData(IOProtocol.I2C, "CLOCK_RATE", "I2C_100kHz")]
	[InlineData(IOProtocol.SMBus, "FLAGS", "SMBus_PEC_CRC8")]
	public void ConfigWithTwoSpansCanBeChanged(IOProtocol protocol, string key, string value)
	{
		// Two spans: 0-15 and 64-79.
		Assert.Equal(ReturnStatus.OK, Configure(MessageCommand.PROTOCOL_SET, protocol, 0x20, new() { ["ADDRESSES"] = "0, 64", ["ROWCOUNTS"] = "16, 16" }).Status);
		// sent again with a longer second span: the config being changed is no other config to overlap
		var change = new Dictionary<string, string> { ["ADDRESSES"] = "0, 64", ["ROWCOUNTS"] = "16, 32", [key] = value };
		var r = Configure(MessageCommand.PROTOCOL_SET, protocol, 0x20, change);
		Assert.True(r.Status == ReturnStatus.OK, r.Message);
		var config = new Dictionary<string, string>();
		Assert.Equal(ReturnStatus.OK, Configure(MessageCommand.PROTOCOL_GET, protocol, 0x20, config).Status);
		Assert.Equal(("0, 64", "16, 32"), (config["ADDRESSES"], config["ROWCOUNTS"]));
	}

	// spans apart whatever their row counts, and addresses above 16 bits or in the page bits
	[Theory]
	[InlineData(IOProtocol.SPI, "ADDRESSES=64,0 ROWCOUNTS=8,40")]
	[InlineData(IOProtocol.OWI, "ADDRESSES=64,0 ROWCOUNTS=8,40")]
	[InlineData(IOProtocol.I2C, "TRANSACTION_BYTES=5 ADDRESS_BYTES=4 ADDRESSES=65536 ROWCOUNTS=16")]
	[InlineData(IOProtocol.OWI, "PAGE_BITS=2 ADDRESSES=256 ROWCOUNTS=16")]
	public void SpansInRangeAndApartAreAccepted(IOProtocol protocol, string config)
	{
		var r = Configure(MessageCommand.PROTOCOL_SET, protocol, 0x20, config.Split(' ').Select(kv => kv.Split('=')).ToDictionary(kv => kv[0], kv => kv[1]));
		Assert.True(r.Status == ReturnStatus.OK, r.Message);
	}

	[Fact]
	public void SmbusSpansMayNotOverlapAnotherSmbusConfig()
	{
		// an I2C config on the same bus address is no SMBus config
		Assert.Equal(ReturnStatus.OK, Configure(MessageCommand.PROTOCOL_SET, IOProtocol.I2C, 0x30, new() { ["ADDRESSES"] = "0", ["ROWCOUNTS"] = "64" }).Status);
		Assert.Equal(ReturnStatus.OK, Configure(MessageCommand.PROTOCOL_SET, IOProtocol.SMBus, 0x30, new() { ["ADDRESSES"] = "0", ["ROWCOUNTS"] = "16" }).Status);
		// Config index 1 spans 8-23, overlapping 8-15 of the first SMBus config, while the I2C
		// span 0-63 was no overlap.
		var second = new ConfigureProtocolMessage(1, MessageCommand.PROTOCOL_SET, IOProtocol.SMBus, 0, 0x30, 1, new() { ["ADDRESSES"] = "8", ["ROWCOUNTS"] = "16" });
		Assert.Equal(ReturnStatus.ERR_VALUE_RANGE, ci.Dispatch(second).Status);
	}

	// Write Many Registers over registers of the structural map that the register map doesn't show: each value goes
	// to its own register
	[Fact]
	public void RegistersOutsideTheDisplayMapAreWrittenTheirOwnValues()
	{
		// The display map shows R0-R1 and R4-R7, leaving R2 only in the structural map. The text
		// is inserted after the exact line "TP1_CONTROL_LENGTH_OFFSET=16"; if the profile changes
		// that line, Replace inserts nothing.
		var d = TestProfile.Load(File.ReadAllText(TestProfile.PrimaryIni).Replace("TP1_CONTROL_LENGTH_OFFSET=16\n", "TP1_CONTROL_LENGTH_OFFSET=16\n[REGISTERS.DISPLAY]\nADDRESS=0,4\nROWCOUNT=2,4\n"));
		d.ReadRegisterSection(false);
		var spi = ConfigureSpi(d);
		TestProfile.Route(d, spi, ci, "USB2ANY");

		// R2 is outside the display map, R4 and R5 inside it.
		d.RegMap.WriteManyRegisters([2u, 4u, 5u], [0x1234ul, 0x56ul, 0x78ul]);
		// Read straight from the adapter, not through the register map.
		var read = Transfer(MessageCommand.PROTOCOL_READ, spi.Protocol, spi.BusAddress, [2, 4, 5], new ulong[3]);
		Assert.Equal([0x1234ul, 0x56, 0x78], read.Data);
	}

	[Fact]
	public void DriverErrorIsAnsweredWithItsName()
	{
		// 0x78-0x7F are no 7-bit device addresses: the adapter reports no acknowledge
		Assert.Equal(ReturnStatus.OK, Configure(MessageCommand.PROTOCOL_SET, IOProtocol.I2C, 0x78, new()).Status);
		var m = new RegisterIOMessage(1, MessageCommand.PROTOCOL_WRITE, IOProtocol.I2C, 0, 0x78, [1], [2]);
		var r = ci.Dispatch(m);
		// The driver's error name is the message, and nothing is processed.
		Assert.Equal((ReturnStatus.ERR_INTERFACE_SPECIFIC, "ERR_I2C_ADDR_NAK", 0u), (r.Status, r.Message, m.Processed));
		// An unknown serial number is refused by name as well.
		Assert.Equal("ERR_DEVICE_NOT_FOUND", U2A.Open("NO-SUCH-ADAPTER", out _).Message);
	}
}
