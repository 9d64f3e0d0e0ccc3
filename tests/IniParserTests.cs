/*
 * Tests cover the INI reader and writer. ConfigFileReader is built from text, a file path or a
 * ConfigFileWriter, and hands out Section objects whose typed getters are called here with good,
 * empty and malformed values. Failures are checked through FormatException messages, which must
 * quote the raw value and say where it sits. The writer test builds a configuration, reads it
 * back, and compares writer output before and after a pass through the reader.
 */
using System.Globalization;
using System.Numerics;
using INIParser;
using Xunit;

namespace Tests;

public class IniParserTests
{
	const string Profile = """
		; device profile
		# another comment
		[Device]
		Name = LMK Test
		Count = 4x2

		[Device.Clock]
		Rate = 0x2A
		Empty =
		[Device.Pll]
		Fraction = 6/-4
		""";

	/// <summary>
	/// Puts the given key lines under a [Values] header, so each test writes only its keys.
	/// </summary>
	static Section Values(string lines) => new ConfigFileReader("[Values]\n" + lines).GetSection("Values");

	[Fact]
	public void FileIsReadBackWithSectionsAndSubsections()
	{
		// A real file is used so that its path shows up at the start of the error message.
		var path = Path.GetTempFileName();
		try
		{
			File.WriteAllText(path, Profile);
			var ini = new ConfigFileReader(path);
			Assert.Equal(["Device", "Device.Clock", "Device.Pll"], ini.GetSections().Select(s => s.SectionName));
			Assert.Equal(["Clock", "Pll"], ini.GetSubsections("Device").Select(s => s.SubsectionName));
			Assert.Equal("LMK Test", ini.GetSection("Device").GetString("Name"));
			Assert.Equal(["Rate", "Empty"], ini.GetSection("Device.Clock").GetKeys());
			// a bad value's error names the file, the line, the key and the value
			var e = Assert.Throws<FormatException>(() => ini.GetSection("Device").GetInteger<int>("Count"));
			Assert.StartsWith($"{path}::5, [Device].Count: ", e.Message);
			Assert.Contains("\"4x2\"", e.Message);
		}
		finally
		{
			File.Delete(path);
		}
	}

	[Fact]
	public void StrictReadingRefusesARepeatedKeyAndNonStrictKeepsTheLast()
	{
		const string twice = "[A]\nk = 1\nk = 2\n";
		// xUnit's Assert.Throws<Exception> passes only for exactly Exception, not for a subclass
		// such as FormatException.
		Assert.Contains("duplicate key \"k\"", Assert.Throws<Exception>(() => new ConfigFileReader(twice)).Message);
		Assert.Equal("2", new ConfigFileReader(twice, strict: false).GetSection("A").GetRawValue("k"));
	}

	[Theory]
	[InlineData("42", true, 42)]
	[InlineData("0X2a", true, 42)]
	[InlineData("", true, 7)]       // empty: the fallback
	[InlineData("-0x10", false, 7)] // hex takes no sign: refused, the fallback stays
	public void IntegersAreDecimalOrHex(string raw, bool ok, int expected)
	{
		// A fallback of 7 is kept both for an empty value and for a refused one.
		Assert.Equal(ok, Values($"v = {raw}").TryGetInteger("v", out int value, out string _, 7));
		Assert.Equal(expected, value);
	}

	[Fact]
	public void FloatsAreReadInTheInvariantCultureWhateverTheUsersIs()
	{
		var culture = CultureInfo.CurrentCulture;
		// de-DE uses a comma as the decimal separator, so a culture-dependent parse would misread
		// "2.5005e3" and accept "1,5"; the finally block restores the culture.
		CultureInfo.CurrentCulture = new CultureInfo("de-DE");
		try
		{
			Assert.Equal(2500.5, Values("f = 2.5005e3").GetFloatingPoint<double>("f"));
			Assert.Equal([1.5f, -2f], Values("f = 1.5, -2").GetFloatingPointArray<float>("f"));
			Assert.Contains("\"1,5\"", Assert.Throws<FormatException>(() => Values("f = 1,5").GetFloatingPoint<double>("f")).Message);
		}
		finally
		{
			CultureInfo.CurrentCulture = culture;
		}
	}

	[Fact]
	public void StringsAreUnescapedAlike()
	{
		// A verbatim string keeps doubled backslashes and a literal \n in the INI text; the
		// expected values hold single backslashes and a real newline.
		var values = Values(@"s = C:\\new\\dir\nnext");
		Assert.True(values.TryGetString("s", out var value));
		Assert.Equal(("C:\\new\\dir\nnext", "C:\\new\\dir\nnext"), (value, values.GetString("s")));
	}

	[Theory]
	[InlineData("No", false)]
	[InlineData("anything else", true)]
	[InlineData("", true)] // empty: the default
	public void Booleans(string raw, bool expected) =>
		Assert.Equal(expected, Values($"b = {raw}").GetBoolean("b", defaultValue: true));

	/// <summary>
	/// For "6/-4" the sign moves to the numerator, giving -6/4, and dividing both by 2 gives -3/2;
	/// with an empty value the numerator is 0 and the argument 9 becomes the denominator.
	/// </summary>
	[Theory]
	[InlineData("6/-4", -3, 2)] // reduced, the sign on the numerator
	[InlineData("5", 5, 1)]
	[InlineData("", 0, 9)]      // empty: the defaults
	public void FractionsAreReduced(string raw, int num, int den) =>
		Assert.Equal((new BigInteger(num), new BigInteger(den)), Values($"r = {raw}").GetFraction("r", 9));

	[Theory]
	[InlineData("1/0")]
	[InlineData("1/2/3")]
	public void BadFractionIsRefused(string raw) =>
		Assert.Contains($"\"{raw}\"", Assert.Throws<FormatException>(() => Values($"r = {raw}").GetFraction("r", 1)).Message);

	[Fact]
	public void EnumsIgnoreCaseAndABadOneIsNamed()
	{
		Assert.Equal([DayOfWeek.Friday, DayOfWeek.Monday], Values("d = friday, MONDAY").GetEnumArray<DayOfWeek>("d"));
		Assert.Contains("\"Someday\"", Assert.Throws<FormatException>(() => Values("d = Someday").GetEnum<DayOfWeek>("d")).Message);
	}

	[Fact]
	public void ArrayErrorNamesTheColumn()
	{
		Assert.Equal([1, 16, 3], Values("a = 1, 0x10, 3").GetIntegerArray<int>("a"));
		var e = Assert.Throws<FormatException>(() => Values("a = 1, x, 3").GetIntegerArray<int>("a"));
		// The index is zero-based, so [1] points at "x", the second element.
		Assert.Contains("[Values].a[1]: ", e.Message);
	}

	[Fact]
	public void WriterRoundTrip()
	{
		var w = new ConfigFileWriter();
		w.AddSection("Device");
		w.AddKey("Device", "Name", "first line\nsecond line");
		w.AddKey("Device", "Blank", "");
		w.AddSection("Device.Clock");
		w.AddKey("Device.Clock", "Rate", "100");
		// "0x64" is hex for 100, which is what the read-back below expects.
		w.UpdateKey("Device.Clock", "Rate", "0x64");

		var r = new ConfigFileReader(w);
		Assert.Equal("first line\nsecond line", r.GetSection("Device").GetString("Name"));
		Assert.Equal("", r.GetSection("Device").GetRawValue("Blank"));
		Assert.Equal(100, r.GetSection("Device.Clock").GetInteger<int>("Rate"));
		// Device.Clock is the only subsection under Device.
		Assert.Single(r.GetSubsections("Device"));
		// a writer made from a reader writes the same file again
		Assert.Equal(w.WriteConfiguration(), new ConfigFileWriter(r).WriteConfiguration());
		// keys before the first section header are kept, and read back where they stood
		var withDefaults = new ConfigFileWriter(new ConfigFileReader("a = 1\n[S]\nb = 2\n")).WriteConfiguration();
		// Key "a" comes before any header, so it is read back under DefaultSectionName.
		Assert.Equal("1", new ConfigFileReader(withDefaults).GetSection(ConfigFileReader.DefaultSectionName).GetRawValue("a"));
	}
}
