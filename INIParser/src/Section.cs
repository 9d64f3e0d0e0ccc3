using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Text.RegularExpressions;
using INIParser.ParserLib;

namespace INIParser;

public partial class Section(ConfigFileReader r, string sectionName = "", int lineNumber = -1)
{
    /// <summary>
    /// Fields copy the primary-constructor parameters. The line number defaults to -1 when none is
    /// given.
    /// </summary>
    private string _SectionName = sectionName;
    private   int    lineno     = lineNumber;

    /// <summary>
    /// "A.B.C" gives "C"; a name without a dot gives the whole name.
    /// </summary>
    private readonly string _SubSectionName = sectionName.Split('.')[^1];

    /// <summary>
    /// The reader supplies FileName and the per-key line numbers used in error messages.
    /// </summary>
    public readonly ConfigFileReader Reader = r;

    /// <summary>
    /// Maps a key to its raw value in a given config section. May have a null value instead of "" if a key is listed without a value.
    /// </summary>
    public readonly Dictionary<string, string> KeyValues = new();
    /// <summary>
    /// Keys in order of first appearance, which KeyValues itself does not promise.
    /// </summary>
    private readonly List<string>              OrderedKeys = new();

    /// <summary>
    /// Matches a backslash followed by n that is not itself preceded by a backslash, or a pair of
    /// backslashes. Matches are taken left to right, so two backslashes followed by n decode to one
    /// backslash and a literal n, while a single backslash followed by n decodes to a newline.
    /// </summary>
    [GeneratedRegex(@"(?<!\\)\\n|\\\\")]
    private static partial Regex NewlineBackslashReplacementRegex();

    private static readonly Regex replacementPattern = NewlineBackslashReplacementRegex();
    // handles \n and \\ in one pass
    private static readonly MatchEvaluator replacementLambda =
        m => m.Value switch
             {
                 @"\n"  => "\n",
                 @"\\" => @"\",
                 _      => ""
             };

#region error formatting

    /// <summary>
    /// Section name.
    /// </summary>
    public string SectionName => _SectionName;

    /// <summary>
    /// Last dot-separated part of the section name.
    /// </summary>
    public string SubsectionName => _SubSectionName;

    /// <summary>
    /// Line number in the INI file where this section name was declared.
    /// </summary>
    public int LineNo => lineno;

    /// <summary>
    /// Format a legible template error message for any given section error.
    /// </summary>
    /// <remarks>
    /// Format is:
    /// {INI filename}::{line number}
    /// </remarks>
    public string OnError => $"{Reader.FileName}::{LineNo}, [{_SectionName}]: ";

    /// <summary>
    /// Format a legible template error message for a keyvalue error.
    /// </summary>
    /// <remarks>
    /// Format is:
    /// {INI filename}::{line number}
    /// </remarks>
    public string OnKeyError(string keyName)
    {
        // Keys are stored trimmed by the parser, so the name is trimmed to match.
        var tidy_key = keyName.Trim();
        // Throws KeyNotFoundException unless the reader's parser recorded this key in this
        // section, so keys added only through AddKey have no line number. When strict is off and a
        // key repeats, this is its last line.
        var l        = Reader.lineNumbersBySectionKey[SectionName][tidy_key];
        return $"{Reader.FileName}::{l}, [{_SectionName}].{tidy_key}: ";
    }

    /// <summary>
    /// Format a legible template error message for a keyvalue error with an array offset specified.
    /// </summary>
    /// <remarks>
    /// Format is:
    /// {INI filename}::{line number}
    /// </remarks>
    public string OnKeyError(string keyName, int index)
    {
        var tidy_key = keyName.Trim();
        // index is the zero-based position of the element after splitting on commas.
        var l        = Reader.lineNumbersBySectionKey[SectionName][tidy_key];
        return $"{Reader.FileName}::{l}, [{_SectionName}].{tidy_key}[{index}]: ";
    }

#endregion

    /// <summary>
    /// Count of number of key-value pairs stored under this section.
    /// </summary>
    public int Count => OrderedKeys.Count;

#region construction

    /// <summary>
    /// Add a key-value pair into this section, overwriting or throwing on collision according to user choice.
    /// </summary>
    public void AddKey(string key, string value, bool ignoreDuplicate = false)
    {
        // Lookups trim the requested name, so keys added here need to be trimmed already to be
        // found.
        var collides = KeyValues.ContainsKey(key);
        if (!ignoreDuplicate & collides)
            throw new ArgumentException("Key \"" + key + "\" already present");

        // On a collision with ignoreDuplicate set, the value is replaced but the key keeps its
        // first position.
        KeyValues[key] = value;
        // Only new keys are appended, so Count and GetKeys list each key once.
        if (!collides) OrderedKeys.Add(key);
    }

#endregion

#region key checking

    /// <summary>
    /// Determine whether a given key is present in this section
    /// </summary>
    /// <param name="keyName">Pre-trim()med key name.</param>
    /// <returns></returns>
    public bool HasKey(string keyName) => !string.IsNullOrWhiteSpace(keyName) && KeyValues.ContainsKey(keyName.Trim());

    /// <summary>
    /// Get the raw value under a given key.
    /// </summary>
    /// <exception cref="KeyNotFoundException">When a key is not present in the tree.</exception>
    public string GetRawValue(string keyName)
    {
        // The message quotes the section's declaration line, since a missing key has no line.
        if (!TryGetRawValue(keyName, out var rawValue))
            throw new KeyNotFoundException($"{OnError}key \"{keyName.Trim()}\" not found.");

        return rawValue;
    }

    /// <summary>
    /// Try to get the raw value under a given key.
    /// </summary>
    public bool TryGetRawValue(string keyName, [NotNullWhen(true)] out string? rawValue)
    {
        rawValue = null;
        // The name is trimmed before lookup. A blank name is never found and leaves rawValue null.
        return !string.IsNullOrWhiteSpace(keyName) && KeyValues.TryGetValue(keyName.Trim(), out rawValue);
    }

    /// <summary>
    /// Retrieve a Collection of all keys in the section with any values.
    /// </summary>
    /// <remarks>
    /// Ordered with respect to key appearance order in the .ini file.
    /// </remarks>
    /// <returns></returns>
    public List<string> GetKeys() => OrderedKeys;
#endregion

#region value retrieval

#region boolean support

    /// <summary>
    /// Retrieve the string value stored under a given key name, 
    /// If the key is not found and <c>optional</c> is not specified, throw an error.
    /// If the key is not found and <c>optional</c> is specified, return <c>defaultValue</c>.
    /// <para>
    /// To be parsed as a boolean value, a raw value string must read "True", "False", "n", "no", or "0" in any casing (converted to lower case internally.)
    /// Anything else lacking an explicit NULL value will return as true.
    /// </para>
    /// </summary>
    public bool GetBoolean(string keyName, bool optional = false, bool defaultValue = false)
    {
        // optional covers only a missing key. A present key with a blank value gives defaultValue.
        if (!TryGetRawValue(keyName, out var rawValue))
        {
            if (!optional) throw new KeyNotFoundException($"{OnError}Mandatory key \"{keyName.Trim()}\" not found.");
            return defaultValue;
        }

        return Parser.ParseBooleanValue(rawValue, defaultValue);
    }

    /// <summary>
    /// Retrieve the string value stored under a given key name and return it via <c>Parser.ParseBooleanValue</c>.
    /// <para>If key is not found, return default value instead, which defaults to false.</para>
    /// </summary>
    public bool TryGetBoolean(string keyName, out bool value, bool defaultValue = false)
    {
        // Returns true whenever the key exists, even if the value is blank and falls back to
        // defaultValue.
        if (TryGetRawValue(keyName, out var rawValue))
        {
            value = Parser.ParseBooleanValue(rawValue, defaultValue);
            return true;
        }

        value = defaultValue;
        return false;
    }

    /// <summary>
    /// Read the value under a single key as an array of raw values. If no key is found, throw an error.
    /// </summary>
    /// <param name="keyName"></param>
    /// <returns></returns>
    /// <exception cref="KeyNotFoundException">When a key is not present in the tree.</exception>
    public bool[] GetBooleanArray(string keyName)
    {
        // For an existing key GetStringArray never returns an empty array: a blank value yields
        // one empty element, which parses as false here. Blank elements always become false
        // whatever the caller expects.
        var stringArray = GetStringArray(keyName);
        var boolArray   = new bool[stringArray.Length];
        for (var i = 0; i < stringArray.Length; i++) boolArray[i] = Parser.ParseBooleanValue(stringArray[i]);
        return boolArray;
    }

    /// <summary>
    /// Try to read the value under a single key as an array of raw values.
    /// </summary>
    /// <param name="boolArray">The parsed values. Empty if the key is not found.</param>
    /// <param name="keyName"></param>
    /// <returns>True if the key was found, false if not.</returns>
    public bool TryGetBooleanArray(string keyName, out bool[] boolArray)
    {
        // A missing key gives an empty array and false.
        var found = TryGetStringArray(keyName, out var stringArray);

        boolArray = new bool[stringArray.Length];
        for (var i = 0; i < stringArray.Length; i++) boolArray[i] = Parser.ParseBooleanValue(stringArray[i]);

        return found;
    }
#endregion

#region integer support

    /// <summary>
    /// Retrieve the string value stored under a given key name, 
    /// parse as an integer.
    /// </summary>
    /// <remarks>
    /// Proper parsing per .NET's Parse rules - e.g. you can specify NumberStyles
    /// We, however, trim() whitespace from the input as we always do.
    /// </remarks>
    /// <exception cref="KeyNotFoundException">When a key is not present in the tree. Can be circumvented by setting a defaultValue and setting optional true.</exception>
    /// <exception cref="FormatException">When a key is present and does not parse to an integer.</exception>
    public T GetInteger<T>(string keyName, bool optional = false, T defaultValue = default) where T : struct, IBinaryInteger<T>
    {
        // A blank value returns defaultValue even when optional is false, because the parser falls
        // back on blank input.
        if (!TryGetRawValue(keyName, out var rawValue))
        {
            if (!optional) throw new KeyNotFoundException($"{OnError}Mandatory key \"{keyName.Trim()}\" not found.");

            return defaultValue;
        }

        var success = Parser.TryParseIntegerValue(rawValue, out T integerValue, out var errorString, defaultValue);

        // The message quotes the line of the key itself.
        if (!success) throw new FormatException(OnKeyError(keyName) + errorString);

        return integerValue;
    }

    /// <summary>
    /// Try to retrieve the string value stored under a given key name, 
    /// parse as an integer if present.
    /// </summary>
    /// <remarks>
    /// Proper parsing per .NET's Parse rules - e.g. you can specify NumberStyles
    /// We, however, trim() whitespace from the input as we always do.
    /// </remarks>
    /// <exception cref="FormatException">When a key is present and does not parse to an integer.</exception>
    /// <returns>True if raw value was found, False if key is not present (use default in this case).</returns>
    public bool TryGetInteger<T>(string keyName, out T value, T defaultValue = default) where T : struct, IBinaryInteger<T>
    {
        // attempt to retrieve raw string value
        if (!TryGetRawValue(keyName, out var rawValue))
        {
            value = defaultValue;                   // return default
            return false;                           // send Key Not Found
        }

        // attempt to parse raw value as integer:
        var parseSuccess = Parser.TryParseIntegerValue(rawValue, out value, out var err, defaultValue);
        // Unlike the overload with err, a malformed value throws here, so false always means the
        // key is missing.
        if (!parseSuccess)                           // raise error on parse failure
            throw new FormatException(OnKeyError(keyName) + err);

        return true;                                 // tell outer we found the key

    }

    /// <summary>
    /// Try to retrieve the string value stored under a given key name, 
    /// parse as an integer if present.
    /// </summary>
    /// <remarks>
    /// Proper parsing per .NET's Parse rules - e.g. you can specify NumberStyles
    /// We, however, trim() whitespace from the input as we always do.
    /// </remarks>
    /// <returns>True if raw value was found, False if key is not present (use default in this case).</returns>
    public bool TryGetInteger<T>(string keyName, out T value, out string err, T defaultValue = default) where T : struct, IBinaryInteger<T>
    {
        // false covers both a missing key, where err stays null, and a malformed value, where err
        // is set. Check err to tell them apart.
        err = null;

        // attempt to retrieve raw string value
        if (!TryGetRawValue(keyName, out var rawValue))
        {
            value = defaultValue;                   // return default
            return false;                           // send key not found
        }

        // attempt to parse raw value as integer:
        var parseSuccess = Parser.TryParseIntegerValue(rawValue, out value, out var e, defaultValue);
        if (!parseSuccess)                           // record err on parse failure
        {
            value = defaultValue;
            err   = OnKeyError(keyName) + e;
            return false;
        }

        return true;                                 // tell outer we found the key
    }

    /// <summary>
    /// Retrieve the string value stored under a given key name, 
    /// parse as an integer array.
    /// </summary>
    /// <exception cref="FormatException">When one of the array components is not parseable as an integer.</exception>
    /// <exception cref="KeyNotFoundException">When the key is not present.</exception>
    public T[] GetIntegerArray<T>(string keyName) where T : struct, IBinaryInteger<T>
    {
        // Elements get no fallback, so a blank element becomes 0. "1,,3" gives [1, 0, 3], and a
        // blank value gives [0].
        var stringArray  = GetStringArray(keyName);
        var integerArray = new T[stringArray.Length];

        // The error quotes the zero-based element index.
        for (var i = 0; i < stringArray.Length; i++)
            if (!Parser.TryParseIntegerValue(stringArray[i], out integerArray[i], out var errorString))
                throw new FormatException(OnKeyError(keyName, i) + errorString);

        return integerArray;
    }

    /// <summary>
    /// Retrieve the string value stored under a given key name, 
    /// parse as an integer array if present.
    /// </summary>
    /// <exception cref="FormatException">When one of the array components is not parseable as an integer.</exception>
    /// <returns>True if key found, false if key missing.</returns>
    public bool TryGetIntegerArray<T>(string keyName, out T[] intArray) where T : struct, IBinaryInteger<T>
    {
        // A missing key gives an empty array and false, but a malformed element still throws.
        var found = TryGetStringArray(keyName, out var stringArray);

        intArray = new T[stringArray.Length];

        for (var i = 0; i < stringArray.Length; i++)
            if (!Parser.TryParseIntegerValue(stringArray[i], out intArray[i], out var errorString))
                throw new FormatException(OnKeyError(keyName, i) + errorString);

        return found;
    }
#endregion 

#region floating point support

    /// <summary>
    /// Retrieve the string value stored under a given key name, 
    /// parse as a floating point value.
    /// </summary>
    /// <remarks>
    /// Proper parsing per .NET's Parse rules - e.g. you can specify NumberStyles
    /// We, however, trim() whitespace from the input as we always do.
    /// </remarks>
    /// <exception cref="KeyNotFoundException">When a key is not present in the tree. Can be circumvented by setting a defaultValue and setting optional true.</exception>
    /// <exception cref="FormatException">When a key is present and does not parse to an float.</exception>
    public T GetFloatingPoint<T>(string keyName, bool optional = false, T defaultValue = default) where T : struct, IBinaryFloatingPointIeee754<T>
    {
        // attempt to retrieve raw string value:
        if (!TryGetRawValue(keyName, out var rawValue))
        {
            if (!optional) throw new KeyNotFoundException($"{OnError}Mandatory key \"{keyName.Trim()}\" not found.");                      // raise error if missing

            return defaultValue;                    // otherwise return default
        }

        // attempt to parse raw value as float:
        var parseSuccess = Parser.TryParseFloatingPointValue(rawValue, out T floatValue, out var errorString, defaultValue);
        // Parsed with the invariant culture, so '.' is the decimal separator whatever the machine
        // locale.
        if (!parseSuccess)                         // raise error on parse failure
            throw new FormatException(OnKeyError(keyName) + errorString);

        return floatValue;                         // return parsed value
    }

    /// <summary>
    /// Try to retrieve the string value stored under a given key name, 
    /// parse as a floating point value.
    /// </summary>
    /// <remarks>
    /// Proper parsing per .NET's Parse rules - e.g. you can specify NumberStyles
    /// We, however, trim() whitespace from the input as we always do.
    /// </remarks>
    /// <exception cref="FormatException">When a key is present and does not parse to an float.</exception>
    /// <returns>True if raw value was found, False if key is not present (use default in this case).</returns>
    public bool TryGetFloatingPoint<T>(string keyName, out T value, T defaultValue = default) where T : struct, IBinaryFloatingPointIeee754<T>
    {
        // attempt to retrieve raw string value:
        if (!TryGetRawValue(keyName, out var rawValue))
        {
            value = defaultValue;                   // return default
            return false;                           // send Key Not Found
        }

        // attempt to parse raw value as float:
        var parseSuccess = Parser.TryParseFloatingPointValue(rawValue, out value, out var errorString, defaultValue);
        // false only ever means the key is missing; a malformed value throws.
        if (!parseSuccess)                           // raise error on parse failure
            throw new FormatException(OnKeyError(keyName) + errorString);

        return true;                                 // tell outer we found the key
    }

    /// <summary>
    /// Retrieve the string value stored under a given key name, 
    /// parse as a floating point array.
    /// </summary>
    /// <exception cref="FormatException">When one of the array components is not parseable as a float.</exception>
    /// <exception cref="KeyNotFoundException">When the key is not present.</exception>
    public T[] GetFloatingPointArray<T>(string keyName) where T : struct, IBinaryFloatingPointIeee754<T>
    {
        // Elements get no fallback, so a blank element becomes 0.
        var stringArray  = GetStringArray(keyName);
        var floatArray = new T[stringArray.Length];

        for (var i = 0; i < stringArray.Length; i++)
            if (!Parser.TryParseFloatingPointValue(stringArray[i], out floatArray[i], out var errorString))
                throw new FormatException(OnKeyError(keyName, i) + errorString);

        return floatArray;
    }

    /// <summary>
    /// Retrieve the string value stored under a given key name, 
    /// parse as a floating point array if present.
    /// </summary>
    /// <exception cref="FormatException">When one of the array components is not parseable as a float.</exception>
    /// <returns>True if key found, false if key missing.</returns>
    public bool TryGetFloatingPointArray<T>(string keyName, out T[] fpArray) where T : struct, IBinaryFloatingPointIeee754<T>
    {
        // A missing key gives an empty array and false, but a malformed element still throws.
        var found = TryGetStringArray(keyName, out var stringArray);

        fpArray = new T[stringArray.Length];

        for (var i = 0; i < stringArray.Length; i++)
            if (!Parser.TryParseFloatingPointValue(stringArray[i], out fpArray[i], out var errorString))
                throw new FormatException(OnKeyError(keyName, i) + errorString);

        return found;
    }
#endregion

#region ratio support

    /// <summary>
    /// Retrieve the value at a given key in this section as a tuple of BigIntegers representing the expressed <num>/<den> fraction.
    /// </summary>
    /// <exception cref="FormatException">If the requested key exists but does not appear to contain a fractional value.</exception>
    public (BigInteger, BigInteger) GetFraction(string keyName, BigInteger defaultDen, bool optional = false, BigInteger defaultNum = default)
    {
        // The check runs before the lookup, so a zero default throws even when the key is present
        // and valid.
        if (defaultDen == BigInteger.Zero) throw new ArgumentOutOfRangeException(nameof(defaultDen), $"{OnError}Default denominator must be non-zero.");

        // attempt to retrieve raw string value:
        if (!TryGetRawValue(keyName, out var rawValue))
        {
            if (!optional) throw new KeyNotFoundException($"{OnError}Mandatory key \"{keyName.Trim()}\" not found.");                      // raise error if missing

            // Defaults come back exactly as given, without reduction.
            return (defaultNum, defaultDen);       // otherwise return defaults
        }

        // attempt to parse raw value as fraction:
        var parseSuccess = Parser.TryParseFractionValue(rawValue, out var fractionValue, out var errorString, defaultNum, defaultDen);
        // A blank value returns the defaults unreduced. A written fraction comes back reduced with
        // a positive denominator, so "6/-4" gives (-3, 2).
        if (!parseSuccess)                         // raise error on parse failure
            throw new FormatException(OnKeyError(keyName) + errorString);

        return fractionValue;                      // return parsed value
    }

    /// <summary>
    /// Retrieve the mandatory value at a given key in this section as a fraction; a value without a denominator has denominator 1.
    /// </summary>
    public (BigInteger, BigInteger) GetFraction(string keyName) => GetFraction(keyName, BigInteger.One);

    /// <summary>
    /// Try to retrieve the value at a given key in this section as a tuple of BigIntegers representing the expressed <num>/<den> fraction.
    /// </summary>
    /// <exception cref="FormatException">If the requested key exists but does not appear to contain a fractional value.</exception>
    /// <returns>True if the raw value was found, false if the key is not present (in this case the default value will be returned).</returns>
    public bool TryGetFraction(string keyName, BigInteger defaultDen, out (BigInteger, BigInteger) value, BigInteger defaultNum = default)
    {
        // The check runs before the lookup, so a zero default throws even when the key is present.
        if (defaultDen == BigInteger.Zero) throw new ArgumentOutOfRangeException(nameof(defaultDen), $"{OnError}Default denominator must be non-zero.");

        // attempt to retrieve raw string value:
        if (!TryGetRawValue(keyName, out var rawValue))
        {
            value = (defaultNum, defaultDen);       // return default
            return false;                           // send Key Not Found
        }

        // attempt to parse raw value as fraction:
        var parseSuccess = Parser.TryParseFractionValue(rawValue, out value, out var errorString, defaultNum, defaultDen);
        // false only ever means the key is missing; a malformed value throws.
        if (!parseSuccess)                           // raise error on parse failure
            throw new FormatException(OnKeyError(keyName) + errorString);

        return true;                                 // tell outer we found the key
    }

    /// <summary>
    /// Retrieve the array of values at a given key in this section as a tuple of BigIntegers representing the expressed <num>/<den> fraction
    /// normalized to a form with positive denominator and binary-reduced numerator and denominator.
    /// </summary>
    /// <exception cref="KeyNotFoundException">If the requested key is not present.</exception>
    /// <exception cref="FormatException">If the requested key exists but does not appear to contain a fractional value in one or more array components.</exception>
    public (BigInteger, BigInteger)[] GetFractionArray(string keyName)
    {
        // Each element uses 0/1 for blank input, so "1/2,,3" gives [(1, 2), (0, 1), (3, 1)].
        var stringArray   = GetStringArray(keyName);
        var fractionArray = new (BigInteger num, BigInteger den)[stringArray.Length];

        for (var i = 0; i < stringArray.Length; i++)
            if (!Parser.TryParseFractionValue(stringArray[i], out fractionArray[i], out var errorString, BigInteger.Zero, BigInteger.One))
                throw new FormatException(OnKeyError(keyName, i) + errorString);

        return fractionArray;
    }

    /// <summary>
    /// Retrieve the array of values at a given key in this section as a tuple of BigIntegers representing the expressed <num>/<den> fraction
    /// normalized to a form with positive denominator and binary-reduced numerator and denominator.
    /// </summary>
    /// <exception cref="FormatException">If the requested key exists but does not appear to contain a fractional value in one or more array components.</exception>
    /// <returns>True if the key is found and its raw values parsed, false if the key is not present.</returns>
    public bool TryGetFractionArray(string keyName, out (BigInteger num, BigInteger den)[] fractionArray)
    {
        // A missing key gives an empty array and false, but a malformed element still throws.
        var found = TryGetStringArray(keyName, out var stringArray);

        fractionArray = new (BigInteger num, BigInteger den)[stringArray.Length];

        for (var i = 0; i < stringArray.Length; i++)
            if (!Parser.TryParseFractionValue(stringArray[i], out fractionArray[i], out var errorString, BigInteger.Zero, BigInteger.One))
                throw new FormatException(OnKeyError(keyName, i) + errorString);

        return found;
    }
#endregion

#region string support

    /// <summary>
    /// Simply get string data when the string might be `MyStringHere\n^^i MyOtherString, and we want this prefolded`
    /// </summary>
    /// <exception cref="KeyNotFoundException">If key not present (can override</exception>
    public string GetString(string keyName, bool optional = false, string defaultValue = "")
    {
        // attempt to retrieve raw string value:
        if (!TryGetRawValue(keyName, out var rawValue) || string.IsNullOrWhiteSpace(rawValue))
        {
            // A present but blank value counts as missing here, so it throws unless optional is
            // set.
            if (!optional) throw new KeyNotFoundException($"{OnError}Mandatory key \"{keyName.Trim()}\" not found or empty.");                  // raise error if missing

            return defaultValue;                   // otherwise return default
        }
        // Escapes are decoded only by GetString and TryGetString. Array and typed getters see the
        // raw text.
        return replacementPattern.Replace(rawValue, replacementLambda);
    }

    /// <summary>
    /// Simply try to get as string data - use as if result is "MyStringHere\n^^i MyOtherString", and we want this prefolded.
    /// </summary>
    /// <remarks>Use TryGetStringArray for non-preprocessed raw string arrays.</remarks>
    public bool TryGetString(string keyName, out string value, string defaultValue = "")
    {
        // Returns true whenever the key exists, even if the value is blank and defaultValue is
        // used.
        var everFound = TryGetRawValue(keyName, out var rawValue);
        value = everFound && !string.IsNullOrWhiteSpace(rawValue)
                    ? replacementPattern.Replace(rawValue, replacementLambda)
                    : defaultValue;

        return everFound;
    }


    /// <summary>
    /// Simply get string array data with a predefined value replacement policy.
    /// </summary>
    public string[] GetStringArray(string keyName, uint expandSingleValueToNEntries = 0)
    {
        if (!TryGetRawValue(keyName, out var rawValue))
            throw new KeyNotFoundException($"{OnError}Mandatory Key \"{keyName.Trim()}\" not found.");

        // A blank value splits into one empty element, not an empty array. Commas cannot be
        // escaped, so no element ever contains one.
        var strings = rawValue.Trim().Split(',', StringSplitOptions.TrimEntries);
        // "5" with 3 gives ["5", "5", "5"]. A blank value is also a single element and gets
        // expanded, while a list of two or more is returned as is whatever its length.
        if (expandSingleValueToNEntries > 0 && strings.Length == 1)
        {
            var single = strings[0];
            strings = new string[expandSingleValueToNEntries];
            for (ulong i = 0; i < expandSingleValueToNEntries; i++)
                strings[i] = single;
        }
        return strings;

    }

    /// <summary>
    /// Try to simply get string array data with a predefined value replacement policy.
    /// </summary>
    /// <remarks>If there is no key, set the value to be an empty string array.</remarks>
    public bool TryGetStringArray(string keyName, out string[] value)
    {
        if (TryGetRawValue(keyName, out var rawValue))
        {
            // Split the same way as GetStringArray, but never expanded and with no escape
            // decoding.
            value = rawValue.Trim().Split(',', StringSplitOptions.TrimEntries);
            return true;
        }

        // A missing key gives an empty array rather than null.
        value = [];
        return false;
    }

#endregion

#region Enum Support
    /// <summary>
    /// Retrieve the string value stored under a given key name, 
    /// If the key is not found and <c>optional</c> is not specified, throw an error.
    /// If the key is not found and <c>optional</c> is specified, return <c>defaultValue</c>.
    /// 
    /// Loosely, parse an Enum of type T from that string.
    /// </summary>
    /// <remarks>
    /// We, however, trim() whitespace from the input as we always do.
    /// </remarks>
    /// <exception cref="KeyNotFoundException">If the requested key is not present.</exception>
    /// <exception cref="FormatException">If the requested key exists but does not contain a parseable Enum.</exception>
    public T GetEnum<T>(string keyName, bool optional = false, T defaultValue = default) where T : struct
    {
        // attempt to retrieve raw string value:
        if (!TryGetRawValue(keyName, out var rawValue))
        {
            if (!optional) throw new KeyNotFoundException($"{OnError}Mandatory key \"{keyName.Trim()}\" not found.");                  // raise error if missing

            return defaultValue;                     // otherwise return default

        }

        // A present but blank value returns defaultValue even when optional is false.
        if (string.IsNullOrWhiteSpace(rawValue))
            return defaultValue;

        // Case is ignored, and numeric text parses even when no member has that value.
        if (!Enum.TryParse(rawValue, true, out T result))
            throw new FormatException($"{OnError}Failed to parse \"{rawValue}\" of key \"{keyName.Trim()}\" as enum of type {typeof(T).Name}.");

        return result;
    }

    /// <summary>
    /// Retrieve the string value stored under a given key name, 
    /// if it is present, loosely parse as an Enum of type T from that string.
    /// If it is not present, set the value to be the default value. 
    /// </summary>
    /// <remarks>
    /// We, however, trim() whitespace from the input as we always do.
    /// </remarks>
    /// <exception cref="FormatException">If the requested key exists but does not contain a parseable Enum.</exception>
    public bool TryGetEnum<T>(string keyName, out T value, T defaultValue = default) where T : struct
    {
        // attempt to retrieve raw string value:
        if (TryGetRawValue(keyName, out var rawValue))
        {
            // A blank value takes defaultValue but still counts as found.
            if (string.IsNullOrWhiteSpace(rawValue))
                value = defaultValue;

            else if (!Enum.TryParse(rawValue, true, out value))
                throw new FormatException($"{OnError}Failed to parse \"{rawValue}\" of key \"{keyName.Trim()}\" as enum of type {typeof(T).Name}.");

            return true;                           // tell outer we found the key
        }

        value = defaultValue;                    // otherwise return default
        return false;                            // send Key Not Found
    }

    /// <summary>
    /// Retrieve the string value stored under a given key name, 
    /// parse as an Enum of type T array.
    /// </summary>
    /// <exception cref="KeyNotFoundException">If the requested key is not present.</exception>
    /// <exception cref="FormatException">If the requested key exists but does not contain an enum-parseable value in one or more array components.</exception>
    public T[] GetEnumArray<T>(string keyName) where T : struct
    {
        var stringArray = GetStringArray(keyName);
        var enumArray   = new T[stringArray.Length];
        // Declared outside the loop so the catch block can report which element failed.
        var index       = 0;
        try
        {
            // Enum.Parse throws on a blank element, whereas GetEnum returns the default for a
            // blank value.
            for (; index < stringArray.Length; index++)
                enumArray[index] = Enum.Parse<T>(stringArray[index], true);
            return enumArray;
        }
        catch (Exception pe)
        {
            // Every failure is rethrown as a plain Exception wrapping the original, not as
            // FormatException.
            throw new Exception($"{OnKeyError(keyName.Trim())}: Value[{index}] of array key {keyName.Trim()} (\"{stringArray[index]}\") failed to parse as {typeof(T).Name}.\n\nInner Exception: {pe.Message}", pe);

        }
    }

#endregion

#endregion

}
