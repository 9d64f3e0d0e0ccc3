/*
 * Reads a variable's selector value lists from an INI section and its subsections, and checks each
 * list for internal consistency. Each factory gathers the base section followed by any
 * subsections, reads VALCOUNT, then for each index reads the VALxx text and the optional VALDEFxx
 * data, TITLExx and DESCxx, and records in a flag mask which optional keys were present. The base
 * list gets an empty key and each subsection list its subsection name. Integer and floating-point
 * lists share one generic loop through a TryGetData delegate, while fraction and string lists
 * repeat the loop with their own readers. SelectorData<T>.ValidateData returns an error message
 * rather than throwing.
 */
using System.Runtime.CompilerServices;
using System.Numerics;

using INIParser;
using System.Collections.Generic;

namespace Pages;

internal static class SelectorData
{
    internal static SelectorData<(BigInteger Numerator, BigInteger Denominator)>[] CreateFractionSelectorData(Section baseSection)
    {
        var reader = baseSection.Reader;
        // The base section must stay at index 0, because SelectorVariableData treats the first
        // list as the ground truth for the others.
        List<Section> sections = [baseSection];
        if(reader.TryGetSubsections(baseSection.SectionName, out var subsections)) { sections.AddRange(subsections!); }

        string[] names = new string[sections.Count];
        // The base list has no subsection name, so its key is empty and error messages omit the
        // key part.
        names[0] = "";
        for (int i = 1; i < sections.Count; i++) { names[i] = sections[i].SubsectionName; }

        SelectorData<(BigInteger, BigInteger)>[] sds = new SelectorData<(BigInteger, BigInteger)>[sections.Count];
        int valCount;
        for(int i=0; i<sections.Count; i++)
        {
            Section section = sections[i];
            // VALCOUNT sizes every array below; a count of 0 produces empty lists, which
            // SelectorVariableData rejects.
            valCount = section.GetInteger<int>("VALCOUNT", false);

            string[] Text = new string[valCount];
            string[] Title = new string[valCount];
            string[] Desc = new string[valCount];
            (BigInteger, BigInteger)[] Data = new (BigInteger, BigInteger)[valCount];
            SelectorKeyDefined[] DefinedMask = new SelectorKeyDefined[valCount];

            // defFrac++ passes the current count and then increments it, so at index j the
            // fallback passed is j, the same index fallback the integer and float paths use.
            BigInteger defFrac = BigInteger.Zero;
            for(int j=0; j<valCount; j++)
            {
                string idx = INIUtilities.GetStrIndex(j);
                Text[j] = section.GetString("VAL" + idx, false, "");
                // Text is always flagged because VALxx is read unconditionally; only Data, Title
                // and Description can differ between entries.
                var mask = SelectorKeyDefined.Text;
                if(section.TryGetFraction("VALDEF" + idx, BigInteger.One, out Data[j], defFrac++)) { mask |= SelectorKeyDefined.Data; }
                if(section.TryGetString("TITLE" + idx, out Title[j], "")) { mask |= SelectorKeyDefined.Title; }
                if(section.TryGetString("DESC" + idx, out Desc[j], "")) { mask |= SelectorKeyDefined.Description; }
                DefinedMask[j] = mask;
            }

            sds[i] = new SelectorData<(BigInteger, BigInteger)>(names[i], Data, Text, Title, Desc, DefinedMask);
        }

        return sds;
    }

    internal static SelectorData<string>[] CreateStringSelectorData(Section baseSection)
    {
        var reader = baseSection.Reader;
        List<Section> sections = [baseSection];
        if(reader.TryGetSubsections(baseSection.SectionName, out var subsections)) { sections.AddRange(subsections!); }

        string[] names = new string[sections.Count];
        names[0] = "";
        for (int i = 1; i < sections.Count; i++) { names[i] = sections[i].SubsectionName; }

        SelectorData<string>[] sds = new SelectorData<string>[sections.Count];
        int valCount;
        for(int i=0; i<sections.Count; i++)
        {
            Section section = sections[i];
            valCount = section.GetInteger<int>("VALCOUNT", false);

            string[] Text = new string[valCount];
            string[] Title = new string[valCount];
            string[] Desc = new string[valCount];
            string[] Data = new string[valCount];
            SelectorKeyDefined[] DefinedMask = new SelectorKeyDefined[valCount];

            for(int j=0; j<valCount; j++)
            {
                string idx = INIUtilities.GetStrIndex(j);
                Text[j] = section.GetString("VAL" + idx, false, "");
                var mask = SelectorKeyDefined.Text;
                // A missing string VALDEF falls back to the index string itself.
                if(section.TryGetString("VALDEF" + idx, out Data[j], idx)) { mask |= SelectorKeyDefined.Data; }
                if(section.TryGetString("TITLE" + idx, out Title[j], "")) { mask |= SelectorKeyDefined.Title; }
                if(section.TryGetString("DESC" + idx, out Desc[j], "")) { mask |= SelectorKeyDefined.Description; }
                DefinedMask[j] = mask;
            }

            sds[i] = new SelectorData<string>(names[i], Data, Text, Title, Desc, DefinedMask);
        }

        return sds;
    }

    internal static SelectorData<T>[] CreateIntegerSelectorData<T>(Section baseSection) where T : struct, IBinaryInteger<T>
        => CreateSelectorData(baseSection, (Section s, string key, int j, out T data) => s.TryGetInteger(key, out data, T.CreateTruncating(j)));

    internal static SelectorData<T>[] CreateFloatSelectorData<T>(Section baseSection) where T : struct, IBinaryFloatingPointIeee754<T>
        => CreateSelectorData(baseSection, (Section s, string key, int j, out T data) => s.TryGetFloatingPoint(key, out data, T.CreateTruncating(j)));

    /// <summary>
    /// A custom delegate is needed because Func cannot declare an out parameter.
    /// </summary>
    private delegate bool TryGetData<T>(Section section, string key, int index, out T data);

    private static SelectorData<T>[] CreateSelectorData<T>(Section baseSection, TryGetData<T> tryGetData)
    {
        var reader = baseSection.Reader;
        List<Section> sections = [baseSection];
        if(reader.TryGetSubsections(baseSection.SectionName, out var subsections)) { sections.AddRange(subsections!); }

        SelectorData<T>[] sds = new SelectorData<T>[sections.Count];
        for(int i=0; i<sections.Count; i++)
        {
            Section section = sections[i];
            int valCount = section.GetInteger<int>("VALCOUNT", false);

            string[] Text = new string[valCount];
            string[] Title = new string[valCount];
            string[] Desc = new string[valCount];
            T[] Data = new T[valCount];
            SelectorKeyDefined[] DefinedMask = new SelectorKeyDefined[valCount];

            for(int j=0; j<valCount; j++)
            {
                string idx = INIUtilities.GetStrIndex(j);
                Text[j] = section.GetString("VAL" + idx, false, "");
                var mask = SelectorKeyDefined.Text;
                // Data[j] is filled even when the key is missing, with the fallback value, so the
                // array has no gaps.
                if(tryGetData(section, "VALDEF" + idx, j, out Data[j])) { mask |= SelectorKeyDefined.Data; }
                if(section.TryGetString("TITLE" + idx, out Title[j], "")) { mask |= SelectorKeyDefined.Title; }
                if(section.TryGetString("DESC" + idx, out Desc[j], "")) { mask |= SelectorKeyDefined.Description; }
                DefinedMask[j] = mask;
            }

            sds[i] = new SelectorData<T>(i == 0 ? "" : section.SubsectionName, Data, Text, Title, Desc, DefinedMask);
        }

        return sds;
    }
}

/// <summary>
/// One value list: parallel arrays where index j holds the data, display text, title and
/// description of entry j, plus a mask of which keys the INI actually defined.
/// </summary>
internal class SelectorData<T>(string key, T[] data, string[] text, string[] title, string[] desc, SelectorKeyDefined[] definedMask)
{
    internal string     Key             { get; init; } = key;
    internal T[]        Data            { get; init; } = data;
    internal string[]   Text            { get; init; } = text;
    internal string[]   Title           { get; init; } = title;
    internal string[]   Description     { get; init; } = desc;
    /// <summary>
    /// Kept private because only ValidateData reads it.
    /// </summary>
    private readonly SelectorKeyDefined[] DefinedMask = definedMask;

    internal string? ValidateData()
    {
        // Maps each data value to its first index, so a duplicate can be reported with both
        // indices; if entries 1 and 3 both have data 5, the message names entry 3 as already
        // defined at entry 1.
        Dictionary<T, int> dataToIndexMap = [];
        for(int i=0; i<Data.Length; i++)
        {
            if(!dataToIndexMap.TryAdd(Data[i], i)) { return $"VALDEF{INIUtilities.GetStrIndex(i)}={Data[i]} is already defined (VALDEF{INIUtilities.GetStrIndex(dataToIndexMap[Data[i]])})."; }
        }

        // An empty list has nothing to compare against entry 0.
        if(DefinedMask.Length > 0)
        {
            SelectorKeyDefined d0 = DefinedMask[0];
            bool d0_Data =      d0.HasFlag(SelectorKeyDefined.Data);
            bool d0_Title =     d0.HasFlag(SelectorKeyDefined.Title);
            bool d0_Desc =      d0.HasFlag(SelectorKeyDefined.Description);

            for(int i=0; i<DefinedMask.Length; i++)
            {
                // Every entry's mask is compared with entry 0's, so any optional key must be
                // either defined for all entries or omitted for all of them.
                if(DefinedMask[i] != d0)
                {
                    string idx = INIUtilities.GetStrIndex(i);
                    SelectorKeyDefined di = DefinedMask[i];

                    bool di_Data = di.HasFlag(SelectorKeyDefined.Data);
                    if(di_Data && !d0_Data) { return $"VALDEF00 is not defined, but VALDEF{idx} is defined. Define all VALDEFxx keys 0 ≤ xx < VALCOUNT, or omit all VALDEFxx keys."; }
                    if(d0_Data && !di_Data) { return $"VALDEF00 is defined, but VALDEF{idx} is not defined. Define all VALDEFxx keys 0 ≤ xx < VALCOUNT, or omit all VALDEFxx keys."; }

                    bool di_Title = di.HasFlag(SelectorKeyDefined.Title);
                    if(di_Title && ! d0_Title) { return $"TITLE00 is not defined, but TITLE{idx} is defined. Define all TITLExx keys 0 ≤ xx < VALCOUNT, or omit all TITLExx keys."; }
                    if(d0_Title && !di_Title) { return $"TITLE00 is defined, but TITLE{idx} is not defined. Define all TITLExx keys 0 ≤ xx < VALCOUNT, or omit all TITLExx keys."; }

                    bool di_Desc = di.HasFlag(SelectorKeyDefined.Description);
                    if(di_Desc && !d0_Desc) { return $"DESC00 is not defined, but DESC{idx} is defined. Define all DESCxx keys 0 ≤ xx < VALCOUNT, or omit all DESCxx keys."; }
                    if(d0_Desc && !di_Desc) { return $"DESC00 is defined, but DESC{idx} is not defined. Define all DESCxx keys 0 ≤ xx < VALCOUNT, or omit all DESCxx keys."; }
                }
            }
        }

        // Null means the list passed every check.
        return null;
    }
}
