/*
 * Validates selector variable definitions, both non-numeric ones built here and numeric ones that
 * delegate to it. ValidateData throws a TICSProException prefixed with [section.name] or
 * [section.name.key]: a dynamic selector must carry no static lists; otherwise each list needs at
 * least one value and must pass SelectorData.ValidateData, and every data value in a subsection
 * list must also appear in the base list. The factories build fraction and string variables and
 * skip reading lists when the selector is dynamic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using USBIO;
using INIParser;
using System.Numerics;

namespace Pages;

internal class SelectorVariableData<T>(string name, string desc, VariableType type, bool save, bool isDyn, SelectorData<T>[] sds) : VariableData(name, desc, type, save), ISelectorVariableDataValidator
{
    internal SelectorData<T>[] SelectorDatas { get; init; } = sds;
    internal bool IsDynamicSelector { get; init; } = isDyn;

    public void ValidateData(string section="VARIABLES")
    {
        #region Exception helper
        // With section "VARIABLES" and name "X", an empty key gives "[VARIABLES.X]" and key "ALT"
        // gives "[VARIABLES.X.ALT]".
        string qualifiedName(string key = "") => string.IsNullOrWhiteSpace(key) ? $"[{section}.{Name}]" : $"[{section}.{Name}.{key}]";
        #endregion

        if(IsDynamicSelector)
        {
            // Dynamic selectors are filled at run time, so any list read from the INI is an error,
            // and no other checks apply.
            if(SelectorDatas.Length > 0) { throw new TICSProException($"{qualifiedName()}.DYNAMIC=True, but a static selector representation is defined. Dynamic selectors should not define VALCOUNT, VALxx, VALDEFxx, etc; or any alternate representations.", ExceptionSeverity.Unknown); }
            return;
        }

        foreach(var sd in SelectorDatas)
        {
            // This check comes before SelectorData.ValidateData, so an empty list reports the
            // VALCOUNT rule rather than passing silently.
            if(sd.Text.Length == 0) { throw new TICSProException($"{qualifiedName(sd.Key)}.VALCOUNT=0; VALCOUNT must be ≥ 1.", ExceptionSeverity.Unknown); }

            string? invalid = sd.ValidateData();
            if(invalid != null) { throw new TICSProException($"{qualifiedName(sd.Key)}.{invalid}", ExceptionSeverity.Unknown); }
        }

        // Index 0 is the base section's list; subsection lists may use any subset of its values,
        // in any order, but no value outside it.
        HashSet<T> GroundTruthSelectorData = new HashSet<T>(SelectorDatas[0].Data);
        foreach(var sd in SelectorDatas.Skip(1))
        {
            for(int i=0; i<sd.Data.Length; i++)
            {
                if(!GroundTruthSelectorData.Contains(sd.Data[i])) { throw new TICSProException($"{qualifiedName(sd.Key)}.VALDEF{INIUtilities.GetStrIndex(i)}={sd.Data[i]}, but \"{sd.Data[i]}\" is not defined in ground truths.", ExceptionSeverity.Unknown); }
            }
        }
    }
}

internal static class SelectorVariableData
{
    internal static SelectorVariableData<(BigInteger Numerator, BigInteger Denominator)> CreateFraction(string name, string desc, VariableType type, bool save, bool isDyn, Section section)
    {
        // A dynamic fraction selector gets an empty list, as ValidateData requires.
        var sds = isDyn ? Array.Empty<SelectorData<(BigInteger, BigInteger)>>() : SelectorData.CreateFractionSelectorData(section);
        return new SelectorVariableData<(BigInteger, BigInteger)>(name, desc, type, save, isDyn, sds);
    }

    internal static SelectorVariableData<string> CreateString(string name, string desc, VariableType type, bool save, bool isDyn, Section section)
    {
        var sds = isDyn ? Array.Empty<SelectorData<string>>() : SelectorData.CreateStringSelectorData(section);
        return new SelectorVariableData<string>(name, desc, type, save, isDyn, sds);
    }
}
