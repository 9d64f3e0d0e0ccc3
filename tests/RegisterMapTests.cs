using INIParser;
using Pages;
using Xunit;

namespace Tests;

// The register map and the field spans Device reads from the profile's INI ([REGISTERS], [FIELDS.x]), register
// lines imported from TICS Pro 2 and TICS Pro 1 files (InputLineTP2, InputLineTP1) and the lines exported.
public class RegisterMapTests
{
	const string Registers = "[REGISTERS]\nADDRESS=0,4\nROWCOUNT=4,4\nDATASIZE=16,8\n";

	static RegisterMap Map()
	{
		var d = TestProfile.Load();
		d.ReadRegisterSection(false);
		return d.RegMap;
	}

	[Fact]
	public void RegisterMapReadFromProfile()
	{
		var map = Map();
		Assert.Equal([0u, 1, 2, 3, 4, 5, 6, 7], map.AllDisplayAddressesInOrder);
		Assert.Equal([16u, 16, 16, 16, 8, 8, 8, 8], map.AllDisplayAddressesInOrder.Select(a => map.Registers[a].DataSize));
		Assert.False(map.Contains(8, true));
		// the address takes 3 bits, the data as many hex digits as its register's width
		Assert.Equal(["0x3", "0x0000", "0x00"], new[] { map.Registers[3].AddrHex, map.Registers[3].DataHex, map.Registers[4].DataHex });
	}

	// Device.ReadFieldSection turns each [FIELDS.x] into a SpanMapping of its keys (the field objects themselves can't
	// be made here, see TestProfile); the spans are listed LSB first
	[Fact]
	public void FieldSpansReadFromProfile()
	{
		var spans = new ConfigFileReader(TestProfile.PrimaryIni).GetSubsections("FIELDS").ToDictionary(s => s.SubsectionName, s => new SpanMapping(
			s.GetIntegerArray<uint>("ADDRESS"), s.GetIntegerArray<uint>("MAPOFFSET"), s.GetIntegerArray<uint>("FIELDOFFSET"), s.GetIntegerArray<uint>("WIDTH")));
		// PLL_N: bits 15:0 in R1[15:0], bits 17:16 in R0[1:0]
		var pllN = spans["PLL_N"];
		Assert.Equal([1u, 0], pllN.Address);
		Assert.Equal([0, 16], pllN.FieldOffset);
		// A 16-bit span masks 0xFFFF, a 2-bit one 0x3.
		Assert.Equal([0xFFFFul, 0x3], pllN.MapMask);
		// 16 + 2 = 18 bits, so the largest value is 2^18 - 1 = 0x3FFFF.
		Assert.Equal((18u, 0x3FFFFul), (pllN.TotalWidth, pllN.MaximumValue));
		// the span a changed register bit falls in, if any
		Assert.Equal([1, 0, -1, -1], new[] { pllN.HitTest(0, 0x2), pllN.HitTest(1, 0x8000), pllN.HitTest(0, 0x4), pllN.HitTest(4, 0x1) });
		// OUT_EN is one bit, bit 7 of its register.
		Assert.Equal((0x80ul, 1ul), (spans["OUT_EN"].MapMask[0], spans["OUT_EN"].MaximumValue));
	}

	// A TICS Pro 2 file: comment, device name and blank lines skipped; address and data in hex, decimal or binary,
	// an optional mask; each line gets the width of its register
	[Fact]
	public void Tp2LinesImported()
	{
		// Tab, space or comma separate address and data; the R prefix is optional. Lines without
		// "&" get mask ulong.MaxValue.
		var lines = Map().ProcessInputLinesTP2(["# tp2", ":TCLK100", "R1\t0x1234", "", "0x5, 0b101", "4 255 & 0x0F"]);
		Assert.Equal([(1u, 0x1234ul, ulong.MaxValue, 16), (5u, 5ul, ulong.MaxValue, 8), (4u, 255ul, 0xFul, 8)],
			lines.Select(l => (l.Address, l.Data, l.LineMask, l.RegSize)));
	}

	// A TICS Pro 1 file: the address is also in the data word, here bits 18:16 (the TP1_ keys of [REGISTERS]); where
	// the line's own address differs, the word's address is taken and the line is flagged
	[Fact]
	public void Tp1LinesImported()
	{
		// The address is word bits 18:16 and the data the bits below 16: 0x21234 gives R2 and
		// 0x1234. "0x40099" has no R but gives R4. "R5 0x40099" takes R4 and is flagged; the INIT
		// line is dropped.
		var lines = Map().ProcessInputLinesTP1(["# tp1", "R2 0x21234", "R0x3\t0x35678 & 0xFF", "0x40099", "R5 0x40099", "INIT 0x0"]);
		Assert.Equal([(2u, 0x1234ul, ulong.MaxValue, false), (3u, 0x5678ul, 0xFFul, false), (4u, 0x99ul, ulong.MaxValue, false), (4u, 0x99ul, ulong.MaxValue, true)],
			lines.Select(l => (l.Address, l.Data, l.LineMask, l.AddressConflict)));
		Assert.Equal("Line 4: first item is R5, but address embedded in second item is R4.", lines[3].GetAddressConflictString());

		// without the TP1_ keys there is no TICS Pro 1 import
		var d = TestProfile.Load(Registers);
		d.ReadRegisterSection(false);
		Assert.Throws<MissingMethodException>(() => d.RegMap.ProcessInputLinesTP1(["R0 0x0"]));
	}

	// RegisterMap.ExportRegisters writes ":<device>", then each register's AsExportString line (it can't run here: it
	// asks IronPythonManager.Hook, which touches WPF, for the order); those lines import back to the same values
	[Fact]
	public void ExportedLinesImportBack()
	{
		var map = Map();
		// 0x1FF is cut to 0xFF in 8-bit R5.
		map.ImportRegisters([0u, 1, 4, 5], [0x3ul, 0xBEEF, 0x80, 0x1FF]);
		string[] export = [":TCLK100", .. map.AllDisplayAddressesInOrder.Select(a => map.Registers[a].AsExportString)];
		Assert.Equal(["R1\t0xBEEF", "R5\t0xFF"], new[] { export[2], export[6] });

		// The ":TCLK100" line is skipped, so the eight register lines come back in display order.
		var lines = map.ProcessInputLinesTP2(export);
		Assert.Equal(map.GetAllRegisters().Item2, lines.Select(l => l.Data));
		Assert.Equal(map.AllDisplayAddressesInOrder, lines.Select(l => l.Address));
	}

	// A line whose data is wider than its register is flagged as truncated; a mask narrower than the register is not
	[Fact]
	public void DataWiderThanRegisterIsFlagged()
	{
		// R4 is 8 bits, so 0x1FF is too wide; 0x80 fits, and 16-bit R1 holds 0x1FF.
		var lines = Map().ProcessInputLinesTP2(["R4 0x1FF", "R4 0x80 & 0x80", "R1 0x1FF"]);
		Assert.Equal([true, false, false], lines.Select(l => l.RegSizeConflict));
	}

	/// <summary>
	/// An address with no data, R8 past the map, an address of 2^32, data of 2^64.
	/// </summary>
	[Theory]
	[InlineData("R1", "does not match any recognized parser formats")]
	[InlineData("R8 0x1", "Embedded address 0x8 not present in structural register map")]
	[InlineData("R4294967296 0x1", "address is not a 32-bit integer")]
	[InlineData("R1 0x10000000000000000", "data is not a 64-bit long")]
	public void BadTp2LineIsRefused(string line, string error)
	{
		Assert.Contains(error, Assert.ThrowsAny<Exception>(() => Map().ProcessInputLinesTP2([line])).Message);
	}

	/// <summary>
	/// START/STOP may take ROWCOUNT's place. Display span 4 + 8 rows ends past R7, and spans 0-3
	/// and 3-4 overlap. An 8-bit control field allows addresses up to 255 &gt; 7, and 8 + 3 = 11
	/// &gt; 10.
	/// </summary>
	[Theory]
	[InlineData("ADDRESS=0,4\nROWCOUNT=4\nDATASIZE=16,8", "Length mismatch in ADDRESS, ROWCOUNT, and DATASIZE keys.")]
	[InlineData("ADDRESS=0\nROWCOUNT=0\nDATASIZE=8", "ROWCOUNT[0]=0; ROWCOUNT values must be > 0.")]
	[InlineData("ADDRESS=0\nROWCOUNT=8\nDATASIZE=0", "DATASIZE[0]=0; DATASIZE values must be > 0.")]
	[InlineData("ADDRESS=0\nROWCOUNT=8\nDATASIZE=33", "DATASIZE > 32 is unsupported.")]
	[InlineData("ADDRESS=0,5\nROWCOUNT=4,4\nDATASIZE=8,8", "Structural address space definition must be continuous.")]
	[InlineData("ADDRESS=1\nROWCOUNT=4\nDATASIZE=8", "ADDRESS0=1 must be == 0.")]
	[InlineData("ADDRESS_START=4\nADDRESS_STOP=3\nDATASIZE=8", "ADDRESS_START[0]=4 must be <= ADDRESS_STOP[0]=3.")]
	[InlineData("ADDRESS=0\nDATASIZE=8", "Mandatory Key \"ADDRESS_STOP\" not found.")]
	[InlineData("ADDRESS=0\nROWCOUNT=8\nDATASIZE=8\n[REGISTERS.DISPLAY]\nADDRESS=4\nROWCOUNT=8", "Terminal display address value must be <= maximum")]
	[InlineData("ADDRESS=0\nROWCOUNT=8\nDATASIZE=8\n[REGISTERS.DISPLAY]\nADDRESS=0,3\nROWCOUNT=4,2", "Display addresses must be unique, non-overlapping spans.")]
	[InlineData("ADDRESS=0\nROWCOUNT=8\nDATASIZE=8\nTP1_REGISTER_LENGTH=16\nTP1_CONTROL_LENGTH=8\nTP1_CONTROL_LENGTH_OFFSET=8", "implies a maximum register address greater than the structural register map maximum")]
	[InlineData("ADDRESS=0\nROWCOUNT=8\nDATASIZE=8\nTP1_REGISTER_LENGTH=10\nTP1_CONTROL_LENGTH=3\nTP1_CONTROL_LENGTH_OFFSET=8", "TP1_REGISTER_LENGTH must be ≥ TP1_CONTROL_LENGTH + TP1_CONTROL_LENGTH_OFFSET")]
	public void BadRegisterSectionIsRefused(string keys, string error)
	{
		var d = TestProfile.Load("[REGISTERS]\n" + keys + "\n");
		Assert.Contains(error, Assert.Throws<TICSProException>(() => d.ReadRegisterSection(false)).Message);
	}

	// A register map may have no fields (the app then shows Raw Registers without User Controls)
	[Fact]
	public void NoFieldSectionsNoFields()
	{
		var d = TestProfile.Load(Registers);
		d.ReadRegisterSection(false);
		// Field spans are checked against the register map, so it has to be read first.
		d.ReadFieldSection(false);
		Assert.Empty(d.Fields);
	}

	/// <summary>
	/// "F]" closes the "[FIELDS." header. Cases: a 0 width, R8 past the map, offset 8 in 8-bit R4,
	/// 4 + 5 = 9 bits, two FIELDOFFSET and WIDTH values against one MAPOFFSET, an access policy
	/// refused, a name starting with a digit.
	/// </summary>
	[Theory]
	[InlineData("F]\nADDRESS=4\nMAPOFFSET=0\nFIELDOFFSET=0\nWIDTH=0", "width[0]=0; value must be > 0.")]
	[InlineData("F]\nADDRESS=8\nMAPOFFSET=0\nFIELDOFFSET=0\nWIDTH=1", "address[0]=8 value is outside of defined address range(s) in the register map.")]
	[InlineData("F]\nADDRESS=4\nMAPOFFSET=8\nFIELDOFFSET=0\nWIDTH=1", "start[0]=8; value exceeds data width (8 bits)")]
	[InlineData("F]\nADDRESS=4\nMAPOFFSET=4\nFIELDOFFSET=0\nWIDTH=5", "start[0]=4 + width[0]=5 = 9; value exceeds data width (8 bits)")]
	[InlineData("F]\nADDRESS=1,0\nMAPOFFSET=0\nFIELDOFFSET=0,16\nWIDTH=16,2", "Mismatched array lengths")]
	[InlineData("F]\nADDRESS=4\nMAPOFFSET=0\nFIELDOFFSET=0\nWIDTH=1\nACCESS=RO", "Access Policy must satisfy")]
	[InlineData("2F]\nADDRESS=4\nMAPOFFSET=0\nFIELDOFFSET=0\nWIDTH=1", "Field name \"2F\" is not a valid pythonic identifier.")]
	public void BadFieldSectionIsRefused(string field, string error)
	{
		var d = TestProfile.Load(Registers + "[FIELDS." + field + "\n");
		d.ReadRegisterSection(false);
		Assert.Contains(error, Assert.Throws<TICSProException>(() => d.ReadFieldSection(false)).Message);
	}

	// On Simulation a read answers the value the register holds, as it logs it. IOController.Connect and ReadRegister
	// touch WPF (a dispatcher; IronPythonManager.Hook asking whether readback is on), so the routing entry Connect
	// makes for Simulation is set here and ReadRegister's DoRead is called.
	[Fact]
	public void SimulationReadAnswersTheValueWritten()
	{
		var d = TestProfile.Load();
		d.ReadRegisterSection(false);
		d.ReadIOConfigsSections(false);
		Simulation.Simulation.Open("", out var ci);
		// The routing entry Connect would make, set without WPF.
		TestProfile.Route(d, d.IOConfigs[d.ActiveIOConfig], ci, "Simulation");
		d.RegMap.WriteRegister(5, 0x42);
		// DoRead is private, so it is found by its parameter types.
		var read = typeof(RegisterMap).GetMethod("DoRead", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, [typeof(uint), typeof(bool)]);
		Assert.Equal(0x42ul, read.Invoke(d.RegMap, [5u, true]));
	}
}
