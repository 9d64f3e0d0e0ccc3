using System.Globalization;
using System.Numerics;

namespace INIParser.ParserLib;

public static partial class Parser
{
#region core typed values - bool | int. | float. | string

    /// <summary>
    /// Parse the single boolean value from the raw string value
    /// </summary>
    public static bool ParseBooleanValue(string? value, bool defaultValue = false)
    {
        // Blank input gives defaultValue. Otherwise only false, 0, n and no are false, in any
        // case, so "off" or "2" is true.
        if (string.IsNullOrWhiteSpace(value))
            return defaultValue;                
        
        var lval = value.Trim().ToLowerInvariant();

        if (lval == "false" || lval == "0" || lval == "n" || lval == "no")
            return false;

        return true;
    }

    /// <summary>
    /// Parse the array of boolean values from the raw string value.
    /// </summary>
    public static bool[] ParseBooleanArray(string rawValue, bool defaultValue = false)
    {
        // Blank input gives an empty array. defaultValue applies only to blank elements, so
        // "1,,no" gives [true, defaultValue, false].
        if (string.IsNullOrWhiteSpace(rawValue))
            return []; 

        var rawValueArray = rawValue.Split(',');
        var result        = new bool[rawValueArray.Length];
        
        for (var i = 0; i < rawValueArray.Length; i++)
            result[i] = ParseBooleanValue(rawValueArray[i], defaultValue);
        
        return result;
    }

    /// <summary>
    /// Parse a single integer value (decimal, or hexadecimal with a 0x prefix), using given fallback on empty input.
    /// </summary>
    public static bool TryParseIntegerValue<T>(string rawValue, out T result, out string error, T fallbackValue = default) where T : struct, IBinaryInteger<T>
    {
        // The fallback is used only for blank input, not for text that fails to parse.
        result = fallbackValue;
        error  = string.Empty;

        // Empty input: use fallback
        if (string.IsNullOrWhiteSpace(rawValue))
            return true;

        var value = rawValue.Trim();
        // The 0x prefix is cut off because AllowHexSpecifier does not accept it. Hex text is read
        // as the type's bit pattern, so "0xFF" is 255 as int but -1 as sbyte, and a bare "0x"
        // fails.
        var isHex = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        var parsed = isHex
            ? T.TryParse(value[2..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out result)
            : T.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);

        // Decimal text may have a sign. Out-of-range values fail rather than wrap.
        if (parsed)
            return true;

        // Reset because a failed TryParse leaves default(T) in result rather than the fallback.
        result = fallbackValue;
        error  = "Failed to parse value \"" + value + "\" as an integer of type " + typeof(T).Name;
        return false;
    }

    /// <summary>
    /// Parse a single floating-point value (invariant culture), using given fallback on empty input.
    /// </summary>
    public static bool TryParseFloatingPointValue<T>(string rawValue, out T result, out string error, T fallbackValue = default) where T : struct, IBinaryFloatingPointIeee754<T>
    {
        result = fallbackValue;
        error  = string.Empty;

        // Empty input: use fallback
        if (string.IsNullOrWhiteSpace(rawValue))
            return true;

        var value = rawValue.Trim();
        // The invariant culture makes '.' the decimal separator whatever the machine locale.
        if (T.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            return true;

        result = fallbackValue;
        error  = "Failed to parse value \"" + value + "\" as a floating-point number of type " + typeof(T).Name;
        return false;
    }

    /// <summary>
    /// Parse the array of integer values from the raw string value, using given fallback on error or points already parsed.
    /// </summary>
    public static bool TryParseIntegerArray<T>(string rawValue, out T[] result, out string error, T[]? fallbackValue = null) where T : struct, IBinaryInteger<T>
    {
        // Empty input: use fallback
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            // result is null when no fallback is given.
            result = fallbackValue;
            error  = string.Empty;
            return true;
        }


        var rawValueArray = rawValue.Split(',');
        result = new T[rawValueArray.Length];

        // Elements get no fallback, so a blank element becomes 0 and "1,,3" gives [1, 0, 3]. On
        // failure the array keeps the elements parsed so far, and error names the bad value.
        for (var i = 0; i < rawValueArray.Length; i++)
            if (!TryParseIntegerValue(rawValueArray[i], out result[i], out error))
                return false;

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Parse the array of floating-point values from the raw string value, using given fallback on error or points already parsed.
    /// </summary>
    public static bool TryParseFloatingPointArray<T>(string rawValue, out T[] result, out string error, T[]? fallbackValue = null) where T : struct, IBinaryFloatingPointIeee754<T>
    {
        // Empty input: use fallback
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            result = fallbackValue;
            error  = string.Empty;
            return true;
        }

        var rawValueArray = rawValue.Split(',');
        result = new T[rawValueArray.Length];

        // Elements get no fallback, so a blank element becomes 0. On failure the array keeps the
        // elements parsed so far.
        for (var i = 0; i < rawValueArray.Length; i++)
            if (!TryParseFloatingPointValue(rawValueArray[i], out result[i], out error))
                return false;

        error = string.Empty;
        return true;
    }


    /// <summary>
    /// Parse a fraction value from a string of the form "{num}/{den}" where {num} and {den} are integers.
    /// </summary>
    public static bool TryParseFractionValue(string rawValue, out (BigInteger num, BigInteger den) result, out string error, BigInteger defaultNum, BigInteger defaultDen)
    {
        // Blank input returns the defaults as given, neither reduced nor checked for a zero
        // denominator.
        result = (defaultNum, defaultDen);

        // Empty input: keep defaults
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            error = string.Empty;
            return true;
        }

        // Normalize to forward slash
        var parts = rawValue.Replace("\\", "/")
                            .Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        // Ensure only {num}/{den} or {num} + implicit den_1
        if (parts.Length is 0 or > 2)
        {
            // Backslashes count as slashes and empty pieces are dropped, so "3/" and "/3" both
            // read as 3/1 and "1//2" as 1/2. Three or more pieces fail.
            error = "Failed to parse value \"" + rawValue.Trim() + "\" as a fraction - express as either \"<num>/<den>\" or \"<num>\" (with implicit <den> = 1)";
            return false;
        }

        BigInteger num = 0;
        // Parse numerator
        if (parts.Length == 1)
        {
            if (!BigInteger.TryParse(parts[0], out num))
            {
                error = "Failed to parse value \"" + rawValue.Trim() + "\" as a fraction - numerator failed to parse as an integer";
                return false;
            }

            // A single value is returned as num/1, which is already reduced.
            result = (num, 1);
            error  = string.Empty;
            return true;
        }

        if (!BigInteger.TryParse(parts[0], out num))
        {
            error = "Failed to parse value \"" + rawValue.Trim() + "\" as a fraction - numerator failed to parse as an integer.";
            return false;
        }

        BigInteger den = 0;

        // Parse denominator
        if (!BigInteger.TryParse(parts[1], out den))
        {
            error = "Failed to parse value \"" + rawValue.Trim() + "\" as a fraction - denominator failed to parse as an integer.";
            return false;
        }
        
        // Rejected here so that Reduce, which throws on 0, is never reached with it.
        if (den == 0)
        {
            error = "Failed to parse value \"" + rawValue.Trim() + "\" as a fraction - denominator is zero.";
            return false;
        }

        // Normalize to reduced form
        result = Reduce(num, den);
        error  = string.Empty;
        return true;

    }

    /// <summary>
    /// Parse an enum value from a string, using a given fallback on error only.
    /// </summary>
    /// <param name="rawValue">The raw string value from a configuration source.</param>
    /// <param name="result">A reference to the enum; this is updated to the parsed enum value on success.</param>
    /// <param name="error">Contains an error message if parsing fails.</param>
    /// <param name="defaultValue">Default enum value; most of the time a 0-valued flag.</param>
    /// <returns>True if a valid enum is returned; false if parsing fails.</returns>
    public static bool TryParseEnumValue<T>(string rawValue, out T result, out string error, T defaultValue = default) where T : struct
    {
        // Case is ignored. Enum.TryParse also accepts numeric text, including numbers that no
        // member defines.
        result = defaultValue;

        // Empty input: keep default
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            error = string.Empty;
            return true;
        }

        // Attempt to parse enum
        if (!Enum.TryParse(rawValue.Trim(), true, out result))
        {
            // Reset because a failed Enum.TryParse leaves default(T) in result rather than
            // defaultValue.
            result = defaultValue;
            error = "Failed to parse value \"" + rawValue.Trim() + "\" as enum " + typeof(T).Name;
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Parse an array of enums from a string, using a given fallback on error only.
    /// </summary>
    /// <param name="rawValue">The raw string value from a configuration source.</param>
    /// <param name="result">A reference to the enum; this is updated to the parsed enum value on success.</param>
    /// <param name="error">Contains an error message if parsing fails.</param>
    /// <param name="fallbackValue">Default enum value; most of the time a 0-valued flag.</param>
    public static bool TryParseEnumArray<T>(string rawValue, out T[] result, out string error, T[]? fallbackValue = null) where T : struct
    {
        // Empty input: use fallback
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            result = fallbackValue;
            error  = string.Empty;
            return true;
        }

        var rawValueArray = rawValue.Split(',');
        result = new T[rawValueArray.Length];

        // The value is split on ',' first, so a flags combination such as "A, B" becomes two
        // elements. A blank element becomes default(T).
        for (var i = 0; i < rawValueArray.Length; i++)
            if (!TryParseEnumValue(rawValueArray[i], out result[i], out error))
                return false;

        error = string.Empty;
        return true;
    }
#endregion

#region BigInteger light mathematics (Euclidean Algo, Reduced Fractions)
    /// <summary>
    /// Euclid's algorithm for non-negative inputs. GCD(a, 0) is a, so GCD(0, 5) is 5.
    /// </summary>
    private static BigInteger GCD(BigInteger a, BigInteger b)
    {
        while (b != 0)
        {
            var t = b;
            b = a % b;
            a = t;
        }
        return a;
    }


    /// <summary>
    /// The denominator always ends up positive, and the numerator is negative only when exactly one
    /// input was: 6/-4 gives -3/2, -6/-4 gives 3/2, and 0/5 gives 0/1.
    /// </summary>
    private static (BigInteger num, BigInteger den) Reduce(BigInteger num, BigInteger den)
    {
        if (den == 0) 
            throw new DivideByZeroException("Fractional denominator cannot be 0");

        // Handle the sign - force representation such that denominator always positive
        var sign = ((num < 0) ^ (den < 0));

        // Magnitudes go into GCD and the divisions; the sign was captured first and is put back
        // after.
        num = BigInteger.Abs(num);
        den = BigInteger.Abs(den);

        // Reduce the fraction down to its divisor form
        var g = GCD(num, den);
        num /= g;
        den /= g;

        // Restore sign if relevant
        if (sign) num *= -1;

        return (num, den);
    }
#endregion 
}
