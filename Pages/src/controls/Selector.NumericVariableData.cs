using System.Globalization;
using System.Numerics;

using INIParser;
using INIParser.ParserLib;

namespace Pages;

/// <summary>
/// Holds the inclusive bounds of a numeric variable.
/// </summary>
internal class NumericVariableData<T>(
    string name,
    string desc,
    VariableType type,
    bool save,
    T minimum,
    T maximum) :
    VariableData(name, desc, type, save),
    INumericVariableDataValidator
    where T : struct, INumber<T>
{
    internal T Minimum { get; init; } = minimum;
    internal T Maximum { get; init; } = maximum;

    /// <summary>
    /// Equal bounds fail as well.
    /// </summary>
    public bool MinLessThanMax => Minimum < Maximum;
    /// <summary>
    /// The invariant culture keeps bounds in error messages independent of the user's locale.
    /// </summary>
    public string MinStr => Minimum.ToString(null, CultureInfo.InvariantCulture);
    public string MaxStr => Maximum.ToString(null, CultureInfo.InvariantCulture);

    public virtual void ValidateData(string section = "VARIABLES")
    {
        if(!MinLessThanMax) { throw new TICSProException($"[{section}.{Name}].MINIMUM={MinStr} is greater than or equal to MAXIMUM={MaxStr}. Minimum must be less than Maximum.", ExceptionSeverity.Unknown); }
    }
}

internal static class NumericVariableData
{
    internal static string GetStrIndex(this int idx) => INIUtilities.GetStrIndex(idx);

    /// <summary>
    /// Parses decimal or 0x-prefixed hexadecimal <paramref name="input"/>; true if it lies within [<paramref name="min"/>, <paramref name="max"/>].
    /// </summary>
    internal static bool TryParseInteger<T>(string input, T min, T max, out T value) where T : struct, IBinaryInteger<T>
    {
        value = default;
        // Blank input fails before parsing. An out-of-range number fails but is still left in
        // value.
        return !string.IsNullOrWhiteSpace(input) && Parser.TryParseIntegerValue(input, out value, out _)
            && value >= min && value <= max;
    }

    /// <summary>
    /// Parses <paramref name="input"/> (-Inf = min, +Inf = max, NaN = mid-scale); true if it lies within [<paramref name="min"/>, <paramref name="max"/>].
    /// </summary>
    internal static bool TryParseFloat<T>(string input, T min, T max, out T value) where T : struct, IBinaryFloatingPointIeee754<T>
    {
        value = default;
        if (string.IsNullOrWhiteSpace(input) || !Parser.TryParseFloatingPointValue(input, out value, out _))
            return false;
        // Example: min 0, max 10 gives 5 for NaN. Halving each bound before adding avoids
        // overflowing to infinity at the default bounds T.MinValue and T.MaxValue.
        if (T.IsNaN(value))
            value = min / (T.One + T.One) + max / (T.One + T.One);
        else if (T.IsInfinity(value))
            value = T.IsNegative(value) ? min : max;
        // Mapped infinities always pass. A finite value outside the range fails, with the parsed
        // number left in value.
        return value >= min && value <= max;
    }

    /// <summary>
    /// Steps <paramref name="value"/> by one for <paramref name="action"/>, clamped to [<paramref name="min"/>, <paramref name="max"/>].
    /// </summary>
    internal static T Step<T>(T value, T min, T max, NumericParseAction action) where T : struct, INumber<T>
    {
        // Example: 9.5 with max 10 steps to 10, not 10.5. A value already above max snaps to max.
        if (action == NumericParseAction.Increment)
            return value < max ? T.Min(value + T.One, max) : max;
        if (action == NumericParseAction.Decrement)
            return value > min ? T.Max(value - T.One, min) : min;
        // Any other action returns the value unchanged.
        return value;
    }

    internal static NumericVariableData<ulong> CreateField(string name, string desc, uint[] width)
    {
        int sumOfBits = 0;
        for (int i = 0; i < width.Length; i++) { sumOfBits += (int)width[i]; }
        if (sumOfBits > 64) { throw new TICSProException($"[FIELDS.{name}]: Field width total is > 64 bits; currently this is unsupported.", ExceptionSeverity.Unknown); }

        // Same bound as in the selector field: 64 bits take ulong.MaxValue because the shift would
        // overflow a long.
        var max = sumOfBits > (sizeof(long) << 3) - 1 ? ulong.MaxValue :
                    (ulong)((1L << sumOfBits) - 1L);
        return new NumericVariableData<ulong>(name, desc, VariableType.U64, false, 0ul, max);
    }

    internal static NumericVariableData<T> CreateInteger<T>(string name, string desc, VariableType type, bool save, Section section)
        where T : struct, IBinaryInteger<T>, IMinMaxValue<T>
    {
        // A missing bound defaults to the type's full range.
        var minimum = section.GetInteger("MINIMUM", true, T.MinValue);
        var maximum = section.GetInteger("MAXIMUM", true, T.MaxValue);
        return new NumericVariableData<T>(name, desc, type, save, minimum, maximum);
    }

    internal static NumericVariableData<T> CreateFloat<T>(string name, string desc, VariableType type, bool save, Section section)
        where T : struct, IBinaryFloatingPointIeee754<T>, IMinMaxValue<T>
    {
        var minimum = section.GetFloatingPoint("MINIMUM", true, T.MinValue);
        var maximum = section.GetFloatingPoint("MAXIMUM", true, T.MaxValue);
        return new NumericVariableData<T>(name, desc, type, save, minimum, maximum);
    }

    internal static NumericVariableData<BigInteger> CreateBigInteger(string name, string desc, VariableType type, bool save, Section section)
    {
        var minimum = section.GetInteger<BigInteger>("MINIMUM", false);
        var maximum = section.GetInteger<BigInteger>("MAXIMUM", false);
        return new NumericVariableData<BigInteger>(name, desc, type, save, minimum, maximum);
    }

    internal static NumericVariableData<int> CreateBoolean(string name, string desc, VariableType type, bool save)
        => new NumericVariableData<int>(name, desc, type, save, 0, 1);
}
