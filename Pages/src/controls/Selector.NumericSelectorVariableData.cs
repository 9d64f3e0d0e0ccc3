/*
 * Builds selector-backed numeric variable definitions from INI sections and validates them. The
 * static factories read MINIMUM and MAXIMUM bounds, or fix them for fields and booleans, and read
 * the value lists through SelectorData unless the selector is dynamic. The generic class validates
 * in two passes: first the numeric checks of its base class, then the selector checks, by handing
 * its name, settings and lists to a new SelectorVariableData.
 */
using System;
using System.Windows;
using System.Numerics;

using USBIO;
using INIParser;

namespace Pages;

internal class NumericSelectorVariableData<T>(
    string name,
    string desc,
    VariableType type,
    bool save,
    T minimum,
    T maximum,
    bool isDyn,
    SelectorData<T>[] sds) : 
    NumericVariableData<T>(name, desc, type, save, minimum, maximum),
    ISelectorVariableDataValidator
    where T : struct, IBinaryNumber<T>
{
    internal SelectorData<T>[] SelectorDatas { get; init; } = sds;
    internal bool IsDynamicSelector { get; init; } = isDyn;

    /// <summary>
    /// Numeric checks run first, so a bad range is reported before any selector problem.
    /// </summary>
    public override void ValidateData(string section = "VARIABLES")
    {
        base.ValidateData(section);
        // The temporary object exists only to run the selector checks, which throw on the first
        // problem.
        new SelectorVariableData<T>(Name, Description, Type, SaveState, IsDynamicSelector, SelectorDatas).ValidateData(section);
    }
}

internal static class NumericSelectorVariableData
{
    /// <summary>
    /// A field's range is 0 up to the largest value its combined bit widths can hold; widths {3, 2}
    /// give 5 bits and a maximum of 31.
    /// </summary>
    internal static NumericSelectorVariableData<ulong> CreateField(string name, string desc, uint[] width, Section section)
    {
        int sumOfBits = 0;
        for (int i = 0; i < width.Length; i++) { sumOfBits += (int)width[i]; }
        if (sumOfBits > 64) { throw new TICSProException($"[FIELDS.{name}]: Field width total is > 64 bits; currently this is unsupported.", ExceptionSeverity.Unknown); }

        // Sums above 63 bits take ulong.MaxValue directly, because C# masks a long shift count to
        // 6 bits and 1L << 64 would yield 1. At exactly 63 bits, (1L << 63) - 1 wraps to
        // long.MaxValue, which is the correct maximum.
        var max = sumOfBits > (sizeof(long) << 3) - 1 ? ulong.MaxValue :
                    (ulong)((1L << sumOfBits) - 1L);

        // Since the maximum is 2^bits - 1, only total widths up to 10 bits pass (maximum 1023); 11
        // bits give 2047 and throw.
        if(max > 1023) { throw new TICSProException($"[FIELDS.{name}]: Field maximum value is {max}, but selectors may only be defined for 1024 entries, and the raw registers selector representation auto-generates a combobox with all reserved values enumerated.\n\nThis is negotiable, (maybe you have some huge one-hot field?) but requires writing a bunch of new code, so I've left it for a future implementation.", ExceptionSeverity.Unknown); }

        // Fields are never dynamic, so their value list is always read.
        var sds = SelectorData.CreateIntegerSelectorData<ulong>(section);
        return new NumericSelectorVariableData<ulong>(name, desc, VariableType.U64, false, 0ul, max, false, sds);
    }

    internal static NumericSelectorVariableData<T> CreateInteger<T>(string name, string desc, VariableType type, bool save, bool isDyn, Section section)
        where T : struct, IBinaryInteger<T>, IMinMaxValue<T>
    {
        // The type's own MinValue and MaxValue are passed as the fallbacks for these keys.
        var minimum = section.GetInteger("MINIMUM", true, T.MinValue);
        var maximum = section.GetInteger("MAXIMUM", true, T.MaxValue);

        // A dynamic selector gets an empty list, which is exactly what validation requires of it.
        var sds = isDyn ? Array.Empty<SelectorData<T>>() : SelectorData.CreateIntegerSelectorData<T>(section);
        return new NumericSelectorVariableData<T>(name, desc, type, save, minimum, maximum, isDyn, sds);
    }

    internal static NumericSelectorVariableData<T> CreateFloat<T>(string name, string desc, VariableType type, bool save, bool isDyn, Section section)
        where T : struct, IBinaryFloatingPointIeee754<T>, IMinMaxValue<T>
    {
        var minimum = section.GetFloatingPoint("MINIMUM", true, T.MinValue);
        var maximum = section.GetFloatingPoint("MAXIMUM", true, T.MaxValue);

        var sds = isDyn ? Array.Empty<SelectorData<T>>() : SelectorData.CreateFloatSelectorData<T>(section);
        return new NumericSelectorVariableData<T>(name, desc, type, save, minimum, maximum, isDyn, sds);
    }

    internal static NumericSelectorVariableData<BigInteger> CreateBigInteger(string name, string desc, VariableType type, bool save, bool isDyn, Section section)
    {
        // BigInteger has no MinValue or MaxValue, so no fallback bound is passed here.
        var minimum = section.GetInteger<BigInteger>("MINIMUM", false);
        var maximum = section.GetInteger<BigInteger>("MAXIMUM", false);

        var sds = isDyn ? Array.Empty<SelectorData<BigInteger>>() : SelectorData.CreateIntegerSelectorData<BigInteger>(section);
        return new NumericSelectorVariableData<BigInteger>(name, desc, type, save, minimum, maximum, isDyn, sds);
    }

    /// <summary>
    /// Booleans are stored as int with the range fixed at 0 to 1; MINIMUM and MAXIMUM are not read.
    /// </summary>
    internal static NumericSelectorVariableData<int> CreateBoolean(string name, string desc, VariableType type, bool save, bool isDyn, Section section)
    {
        var sds = isDyn ? Array.Empty<SelectorData<int>>() : SelectorData.CreateIntegerSelectorData<int>(section);
        return new NumericSelectorVariableData<int>(name, desc, type, save, 0, 1, isDyn, sds);
    }
}
