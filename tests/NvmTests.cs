/*
 * Checks the NVM that Device's private reader builds from the test profile. Field values are set
 * and read through a page name or a page flag, and rows are masked to their width and to a page's
 * fields. Each test also checks that bad pages, fields, addresses and lengths are refused, and
 * that each malformed [NVM] section fails with its own message.
 */
using Pages;
using Xunit;

namespace Tests;

// The device's NVM (ClassNVM.cs) as Device reads it from [NVM], [NVM.PAGES] and [NVM.FIELDS.x]: rows of DATASIZE bits,
// and fields mapped into pages, each page a flag (0, or 1 << (n - 1) for [NVM.PAGES] value n).
public class NvmTests
{
	/// <summary>
	/// Each call makes a new Device and NVM, so no test sees rows written by another.
	/// </summary>
	static NVM Nvm()
	{
		var d = TestProfile.Load();
		TestProfile.Read(d, "ReadNVMSection");
		return d.NVM;
	}

	[Fact]
	public void FieldsWrittenAndReadThroughTheirPages()
	{
		var nvm = Nvm();
		Assert.Equal(["BASE", "ALT"], nvm.Pages);
		// The flags line up with Pages, so BASE is flag 0 and ALT flag 1; the calls below pass
		// either the name or the flag.
		Assert.Equal([0u, 1], nvm.PageFlags);

		// PLL_N (18 bits) over rows 0-2 of page BASE, OUT_DIV in row 3 of page ALT
		nvm.SetFieldValue("PLL_N", 0x2ABCDul, "BASE");
		nvm.SetFieldValue("OUT_DIV", 0x55ul, 1u);
		Assert.Equal(0x2ABCDul, nvm.GetFieldValue("PLL_N", 0u));
		Assert.Equal(0x55ul, nvm.GetFieldValue("OUT_DIV", "ALT"));
		// PLL_N's 18 bits go out LSB first in 8-bit rows: 0x2ABCD gives 0xCD in row 0, 0xAB in row
		// 1 and 0x2 in row 2. An export with no page gives every row, and an export with a page
		// gives only that page's rows.
		Assert.Equal(([0u, 1, 2, 3], [0xCDul, 0xAB, 0x2, 0x55]), nvm.ExportNVM(), new ImageComparer());
		Assert.Equal(([0u, 1, 2], [0xCDul, 0xAB, 0x2]), nvm.ExportNVM("BASE"), new ImageComparer());
		Assert.Equal(([3u], [0x55ul]), nvm.ExportNVM(1u), new ImageComparer());
	}

	// Rows keep to their DATASIZE; with a page, a row write or import changes only the bits of that page's fields
	[Fact]
	public void RowsMaskedByDataSizeAndPage()
	{
		var nvm = Nvm();
		// The 8-bit row keeps 0xFF of 0x1FF.
		nvm.SetRow(3, 0x1FF);
		Assert.Equal(0xFFul, nvm.GetRow(3));

		nvm.SetRow(2, 0xF0);
		nvm.SetRow(2, 0x0F, "BASE");
		// Row 2 holds PLL_N bits 17:16 in bits 1:0. The BASE write of 0x0F changes only those two
		// bits: 0xF0 | 0x3 = 0xF3. A read through page 0 shows only them (0x3).
		Assert.Equal(0xF3ul, nvm.GetRow(2));
		Assert.Equal(0x3ul, nvm.GetRow(2, 0u));

		// The import through flag 0 clears row 2's BASE bits back to 0xF0, and row 3 belongs to
		// ALT, so it keeps 0xFF. The unpaged import masks each value to 8 bits: 0x1FF to 0xFF and
		// 0x1AA to 0xAA.
		nvm.ImportNVM([2u, 3], [0x00ul, 0x00], 0u);
		Assert.Equal([0xF0ul, 0xFF], new[] { nvm.GetRow(2), nvm.GetRow(3) });
		nvm.ImportNVM([2u, 3], [0x1FFul, 0x1AA]);
		Assert.Equal([0xFFul, 0xAA], new[] { nvm.GetRow(2), nvm.GetRow(3) });
	}

	// A field whose spans go to more than one page keeps every span of each page
	[Fact]
	public void FieldSpansSplitByPage()
	{
		var nvm = Nvm();
		// X has spans in rows 0, 1 and 2 with page flags 0, 1 and 0. The metadata for page 0 keeps
		// rows 0 and 2, and the metadata for ALT keeps row 1.
		nvm.CreateNVMFields(["X"], [[0, 1, 2]], [[4, 4, 4]], [[0, 4, 8]], [[4, 4, 4]], [[0, 1, 0]]);
		Assert.Equal([0u, 2], nvm.GetFieldMetadata("X", 0u).Address);
		Assert.Equal([1u], nvm.GetFieldMetadata("X", "ALT").Address);
	}

	[Fact]
	public void WrongPageFieldOrAddressRefused()
	{
		var nvm = Nvm();
		// 3 is no power of 2, so it is no flag at all; 4 is one, but no page uses it.
		Assert.Contains("must be a power of 2", Assert.Throws<ArgumentException>(() => nvm.GetFieldValue("PLL_N", 3u)).Message);
		Assert.Contains("does not map to any of the NVM pages", Assert.Throws<ArgumentException>(() => nvm.SetFieldValue("PLL_N", 1ul, 4u)).Message);
		Assert.Contains("is not a recognized NVM page name", Assert.Throws<ArgumentException>(() => nvm.GetRow(0, "NONE")).Message);
		Assert.Contains("\"OUT_DIV\" not found on NVM page \"BASE\"", Assert.Throws<ArgumentException>(() => nvm.GetFieldValue("OUT_DIV", 0u)).Message);
		Assert.Contains("is not present in the NVM map", Assert.Throws<ArgumentException>(() => nvm.SetRow(4, 0)).Message);
		// an import with an unknown address writes nothing
		Assert.Contains("is not present in the NVM map", Assert.Throws<ArgumentException>(() => nvm.ImportNVM([0u, 9], [1ul, 2])).Message);
		// Row 0 is still 0, so the address check runs before anything is written.
		Assert.Equal(0ul, nvm.GetRow(0));
		Assert.Contains("must be equal to", Assert.Throws<ArgumentException>(() => nvm.ImportNVM([0u], [1ul, 2])).Message);
	}

	/// <summary>
	/// Each case gives an INI and a part of the message expected.
	/// </summary>
	[Theory]
	[InlineData("[NVM]\nADDRESS=0,5\nROWCOUNT=4,4\nDATASIZE=8,8", "Structural address space definition must be continuous.")]
	[InlineData("[NVM]\nADDRESS=0\nROWCOUNT=4\nDATASIZE=33", "DATASIZE > 32 is unsupported.")]
	[InlineData("[NVM]\nADDRESS=0\nROWCOUNT=4\nDATASIZE=8\n[NVM.PAGES]\nA=1\nB=1", "is a repeated value of A key; all values must be unique.")]
	[InlineData("[NVM]\nADDRESS=0\nROWCOUNT=4\nDATASIZE=8\n[NVM.FIELDS.X]\nADDRESS=4\nMAPOFFSET=0\nFIELDOFFSET=0\nWIDTH=1", "ADDRESS[0]=4 value is outside of defined address range(s) in the NVM map.")]
	[InlineData("[NVM]\nADDRESS=0\nROWCOUNT=4\nDATASIZE=8\n[NVM.FIELDS.X]\nADDRESS=0\nMAPOFFSET=4\nFIELDOFFSET=0\nWIDTH=5", "value exceeds data width (8 bits) of NVM address")]
	[InlineData("[NVM]\nADDRESS=0\nROWCOUNT=4\nDATASIZE=8\n[NVM.FIELDS.X]\nADDRESS=0\nMAPOFFSET=0\nFIELDOFFSET=0\nWIDTH=1\nPAGE=1", "is not one of the values defined in the [NVM.PAGES] section.")]
	[InlineData("[NVM]\nADDRESS=0\nROWCOUNT=4\nDATASIZE=8\n[NVM.FIELDS.X]\nADDRESS=0,1\nMAPOFFSET=0,0\nFIELDOFFSET=0,4\nWIDTH=8,8", "NVM Field spans in the same page must be non-overlapping.")]
	[InlineData("[NVM]\nADDRESS=0\nROWCOUNT=4\nDATASIZE=8\n[NVM.FIELDS.X]\nADDRESS=0\nMAPOFFSET=0\nFIELDOFFSET=0\nWIDTH=4\n[NVM.FIELDS.Y]\nADDRESS=0\nMAPOFFSET=2\nFIELDOFFSET=0\nWIDTH=4", "Spans in the same NVM address must be non-overlapping.")]
	public void BadNvmSectionIsRefused(string ini, string error)
	{
		var d = TestProfile.Load(ini + "\n");
		// TestProfile.Read unwraps the reflection error, so the TICSProException itself is caught
		// here.
		Assert.Contains(error, Assert.Throws<TICSProException>(() => TestProfile.Read(d, "ReadNVMSection")).Message);
	}

	/// <summary>
	/// Tuples of arrays compare by reference by default; this comparer compares the contents. Its
	/// hash is always 0, so every comparison goes to Equals.
	/// </summary>
	sealed class ImageComparer : IEqualityComparer<(uint[], ulong[])>
	{
		public bool Equals((uint[], ulong[]) x, (uint[], ulong[]) y) => x.Item1.SequenceEqual(y.Item1) && x.Item2.SequenceEqual(y.Item2);
		public int GetHashCode((uint[], ulong[]) obj) => 0;
	}
}
