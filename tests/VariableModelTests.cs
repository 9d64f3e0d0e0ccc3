using System.Numerics;
using INIParser;
using Pages;
using Xunit;

namespace Tests;

/// <summary>
/// Rules of the device-variable model that run without WPF. The variables themselves (IntegerVariable, FloatVariable,
/// the selectors, Field) can't be built here: every DV2 holds a List of ControlMessage, whose Rect is a WindowsBase type,
/// and setting a Value goes through the WPF dispatcher. So these tests take the profile data and the rules the variables call.
/// </summary>
public class VariableModelTests
{
    /// <summary>
    /// Sections are looked up by name, so tests whose INI uses another header must pass that name.
    /// </summary>
    private static Section Sec(string ini, string name = "VARIABLES.v") => new ConfigFileReader(ini).GetSection(name);

    // Counter text -> I8 variable with MINIMUM=-3 and the type's own maximum: decimal or hex in range; +/- stop at the limits.
    [Theory]
    [InlineData("7", NumericParseAction.None, true, 7)]
    [InlineData("5", NumericParseAction.Decrement, true, 4)]
    [InlineData(" 0x7F ", NumericParseAction.Increment, true, 127)]
    [InlineData("-3", NumericParseAction.Decrement, true, -3)]
    [InlineData("128", NumericParseAction.None, false, 0)]
    [InlineData("-4", NumericParseAction.None, false, 0)]
    [InlineData("1.5", NumericParseAction.None, false, 0)]
    [InlineData("", NumericParseAction.None, false, 0)]
    public void IntegerTextParsesInRangeAndStepsStopAtTheLimits(string text, NumericParseAction action, bool valid, int expected)
    {
        // No MAXIMUM is given, so the range is [-3, 127]. Thus "128" fails, and " 0x7F "
        // incremented stays 127.
        var data = NumericVariableData.CreateInteger<sbyte>("v", "", VariableType.I8, true, Sec("[VARIABLES.v]\nMINIMUM=-3\n"));
        Assert.Equal(valid, NumericVariableData.TryParseInteger(text, data.Minimum, data.Maximum, out sbyte value));
        if (valid)
            Assert.Equal(expected, NumericVariableData.Step(value, data.Minimum, data.Maximum, action));
    }

    // Float variable in [-1, 1.5]: -Inf = min, +Inf = max, NaN = mid-scale; steps clamp.
    [Theory]
    [InlineData("0.25", NumericParseAction.None, true, 0.25)]
    [InlineData("1", NumericParseAction.Increment, true, 1.5)]
    [InlineData("-0.5", NumericParseAction.Decrement, true, -1)]
    [InlineData("-Infinity", NumericParseAction.None, true, -1)]
    [InlineData("Infinity", NumericParseAction.None, true, 1.5)]
    [InlineData("NaN", NumericParseAction.None, true, 0.25)]
    [InlineData("2", NumericParseAction.None, false, 0)]
    [InlineData("x", NumericParseAction.None, false, 0)]
    public void FloatTextParsesInRangeAndStepsStopAtTheLimits(string text, NumericParseAction action, bool valid, double expected)
    {
        // NaN is expected at mid-scale: (-1 + 1.5) / 2 = 0.25. "1" incremented clamps to 1.5,
        // "-0.5" decremented clamps to -1.
        var data = NumericVariableData.CreateFloat<double>("v", "", VariableType.Double, true, Sec("[VARIABLES.v]\nMINIMUM=-1\nMAXIMUM=1.5\n"));
        Assert.Equal(valid, NumericVariableData.TryParseFloat(text, data.Minimum, data.Maximum, out double value));
        if (valid)
            Assert.Equal(expected, NumericVariableData.Step(value, data.Minimum, data.Maximum, action));
    }

    [Fact]
    public void SelectorItemsMapDataTextAndIndex()
    {
        var sds = SelectorData.CreateIntegerSelectorData<ulong>(Sec(
            "[FIELDS.f]\nVALCOUNT=3\nVAL00=Off\nVAL01=Slow\nVAL02=Fast\n[FIELDS.f.ALT]\nVALCOUNT=2\nVAL00=Quick\nVALDEF00=0x2\nVAL01=None\nVALDEF01=0\n",
            "FIELDS.f"));
        // sds[0] holds the main section's items and sds[1] the ALT subsection's, as the Key check
        // below shows.
        var items = GenericSelectorData.NewNumeric(sds[0]);
        var alt = GenericSelectorData.NewNumeric(sds[1]);

        Assert.Equal(new ulong[] { 0, 1, 2 }, items.Data); // no VALDEF: the index is the data
        Assert.Equal(2, items.GetIndexFromData(2));
        Assert.Equal("Slow", items.GetTextFromData(1));
        Assert.Equal(2UL, items.GetData("Fast"));
        Assert.Equal(-1, items.GetIndexFromData(7));
        Assert.False(items.TryGetData(3, out _));
        Assert.Throws<KeyNotFoundException>(() => items.GetTextFromData(7));
        Assert.Equal("ALT", sds[1].Key);
        // In ALT, VALDEF00=0x2 maps data 2 to "Quick", not to index 2.
        Assert.Equal("Quick", alt.GetTextFromData(2));

        // Dynamic items as python hands them over; without text, the numbers are the text.
        var dyn = GenericSelectorData.NewNumeric<ulong>(new object[] { 3, new BigInteger(5) });
        Assert.Equal(new[] { "3", "5" }, dyn.Text);
        // A non-integral number can't become integer selector data, even with an empty text list.
        Assert.Throws<ArgumentException>(() => GenericSelectorData.NewNumeric(new[] { 1.5 }, []));
    }

    /// <summary>
    /// In the last two cases the main section has no VALDEF, so its ground truths are the indexes 0
    /// and 1. An ALT VALDEF of 2 is therefore rejected, and 1 is accepted.
    /// </summary>
    [Theory]
    [InlineData("MINIMUM=5\nMAXIMUM=5\nVALCOUNT=1\nVAL00=a\n", "[VARIABLES.v].MINIMUM=5 is greater than or equal to MAXIMUM=5")]
    [InlineData("VALCOUNT=0\n", "[VARIABLES.v].VALCOUNT=0")]
    [InlineData("VALCOUNT=2\nVAL00=a\nVALDEF00=1\nVAL01=b\nVALDEF01=1\n", "[VARIABLES.v].VALDEF01=1 is already defined (VALDEF00)")]
    [InlineData("VALCOUNT=2\nVAL00=a\nVALDEF00=5\nVAL01=b\n", "VALDEF00 is defined, but VALDEF01 is not defined")]
    [InlineData("VALCOUNT=2\nVAL00=a\nVAL01=b\n[VARIABLES.v.ALT]\nVALCOUNT=1\nVAL00=z\nVALDEF00=2\n", "[VARIABLES.v.ALT].VALDEF00=2, but \"2\" is not defined in ground truths")]
    [InlineData("VALCOUNT=2\nVAL00=a\nVAL01=b\n[VARIABLES.v.ALT]\nVALCOUNT=1\nVAL00=z\nVALDEF00=1\n", null)]
    public void NumericSelectorDataValidation(string keys, string? error)
    {
        var data = NumericSelectorVariableData.CreateInteger<byte>("v", "", VariableType.U8, true, false, Sec("[VARIABLES.v]\n" + keys));
        // Record.Exception returns the exception instead of throwing it, so the valid case can
        // assert null.
        var ex = Record.Exception(() => data.ValidateData());
        if (error == null)
            Assert.Null(ex);
        else
            Assert.Contains(error, Assert.IsType<TICSProException>(ex).Message);
    }

    [Fact]
    public void FractionSelectorDataReadsReducedFractions()
    {
        var section = Sec("[VARIABLES.v]\nVALCOUNT=3\nVAL00=a\nVALDEF00=6/4\nVAL01=b\nVALDEF01=3\nVAL02=c\nVALDEF02=-1/2\n");
        var sd = SelectorData.CreateFractionSelectorData(section)[0];
        // VALDEF values are stored reduced: 6/4 becomes (3, 2), and a bare 3 becomes (3, 1).
        Assert.Equal(new (BigInteger, BigInteger)[] { (3, 2), (3, 1), (-1, 2) }, sd.Data);
        Assert.Equal(((BigInteger)3, BigInteger.One), section.GetFraction("VALDEF01"));
        Assert.Throws<KeyNotFoundException>(() => section.GetFraction("VALDEF03"));
    }
}
