using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Numerics;

namespace Pages;

/// <summary>
/// The items of a selector: data values with their display text (and optional titles and descriptions).
/// </summary>
public class GenericSelectorData<T> : ISelectorData2<T>, IDisposable
{
    private readonly IEqualityComparer<T> comparer;

    /// <summary>
    /// Text, titles and descriptions line up with data by index. Without text, each item shows its
    /// value formatted with the invariant culture, so 2.5 reads "2.5" in every locale. Only text is
    /// checked against the data length.
    /// </summary>
    internal GenericSelectorData(T[] data, string[]? text, string[]? titles = null, string[]? descs = null, IEqualityComparer<T>? comparer = null)
    {
        text ??= Array.ConvertAll(data, x => string.Format(CultureInfo.InvariantCulture, "{0}", x));
        if(text.Length != data.Length) { throw new ArgumentException($"{data.Length} data items were given with {text.Length} text items; each item needs one text."); }

        Data = data;
        Text = text;
        Titles = titles ?? Array.ConvertAll(data, _ => "");
        Descriptions = descs ?? Array.ConvertAll(data, _ => "");
        // The comparer applies to data lookups only. Text lookups go through Array.IndexOf and
        // default string equality.
        this.comparer = comparer ?? EqualityComparer<T>.Default;
    }

    public T[] Data { get; private set; }
    public string[] Text { get; private set; }
    public string[] Titles { get; private set; }
    public string[] Descriptions { get; private set; }
    public int Count => Data.Length;

    public bool HasIndex(int index) => index >= 0 && index < Count;
    /// <summary>
    /// Returns -1 when the text is absent. Duplicate texts resolve to the first match.
    /// </summary>
    public int GetIndex(string text) => Array.IndexOf(Text, text);
    public bool TryGetIndex(string text, out int index) => (index = GetIndex(text)) >= 0;
    public bool HasText(string text) => GetIndex(text) >= 0;
    public string GetText(int index) => Text[index];
    public bool TryGetText(int index, [NotNullWhen(true)] out string? text) => (text = HasIndex(index) ? Text[index] : null) != null;

    public int GetIndexFromData(T data)
    {
        // Linear scan with the selector's comparer, so two distinct Fraction objects with equal
        // values match. The first equal item wins.
        for(int i=0; i<Count; i++) { if(comparer.Equals(Data[i], data)) { return i; } }
        return -1;
    }
    public bool TryGetIndexFromData(T data, out int index) => (index = GetIndexFromData(data)) >= 0;
    /// <summary>
    /// Throws instead of returning null when the value is not an item.
    /// </summary>
    public string GetTextFromData(T data) => TryGetTextFromData(data, out var text) ? text : throw new KeyNotFoundException($"\"{data}\" is not one of the selector's items.");
    public bool TryGetTextFromData(T data, [NotNullWhen(true)] out string? text) => TryGetText(GetIndexFromData(data), out text);
    public bool HasData(T data) => GetIndexFromData(data) >= 0;
    public T GetData(int index) => Data[index];
    public T GetData(string text) => TryGetData(text, out var data) ? data : throw new KeyNotFoundException($"\"{text}\" is not one of the selector's items.");
    public bool TryGetData(int index, [NotNullWhen(true)] out T? data)
    {
        // The out value is default when the index is out of range, so callers must check the
        // result.
        data = HasIndex(index) ? Data[index] : default;
        return HasIndex(index);
    }
    public bool TryGetData(string text, [NotNullWhen(true)] out T? data) => TryGetData(GetIndex(text), out data);

    public (T[] Data, string[] Text) GetItems() => (Data, Text);

    /// <summary>
    /// Afterwards Count is 0 and every Try lookup fails. Indexed getters throw
    /// IndexOutOfRangeException.
    /// </summary>
    public void Dispose()
    {
        Data = [];
        Text = [];
        Titles = [];
        Descriptions = [];
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Makes the <see cref="GenericSelectorData{T}"/> of numeric, textual and fractional selectors.
/// </summary>
internal static class GenericSelectorData
{
    internal static GenericSelectorData<T> NewNumeric<T>(SelectorData<T> sd) where T : struct, INumber<T>
        => new(sd.Data, sd.Text, sd.Title, sd.Description);

    internal static GenericSelectorData<T> NewNumeric<T>(T[] data, string[]? text = null) where T : struct, INumber<T>
        => new(data, text);

    /// <summary>
    /// Each element is converted through dynamic, so a boxed value of another numeric type is
    /// converted at run time. An element with no conversion to T throws.
    /// </summary>
    internal static GenericSelectorData<T> NewNumeric<T>(IEnumerable data, IEnumerable<string>? text = null) where T : struct, INumber<T>
        => new(data.Cast<object>().Select(x => (T)(dynamic)x).ToArray(), text?.ToArray());

    internal static GenericSelectorData<string> NewTextual(SelectorData<string> sd)
        => new(sd.Data, sd.Text, sd.Title, sd.Description);

    internal static GenericSelectorData<string> NewTextual(string[] data, string[]? text = null)
        => new(data, text);

    internal static GenericSelectorData<string> NewTextual(IEnumerable data, IEnumerable<string>? text = null)
        => new(data.Cast<string>().ToArray(), text?.ToArray());

    /// <summary>
    /// Python Fractions are equal when their values are equal.
    /// </summary>
    private static readonly IEqualityComparer<object> fractionComparer = EqualityComparer<object>.Create((a, b) => (bool)((dynamic?)a == (dynamic?)b));

    /// <summary>
    /// Each numerator/denominator pair becomes a Python Fraction for the given device.
    /// </summary>
    internal static GenericSelectorData<object> NewFractional(SelectorData<(BigInteger, BigInteger)> sd, Device device)
        => new(Array.ConvertAll(sd.Data, x => IronPythonManager.AsFraction(device, x)), sd.Text, sd.Title, sd.Description, fractionComparer);

    internal static GenericSelectorData<object> NewFractional(Func<object, bool> isFraction, object[] data, string[]? text = null)
        => NewFractional(isFraction, (IEnumerable)data, text);

    internal static GenericSelectorData<object> NewFractional(Func<object, bool> isFraction, IEnumerable data, IEnumerable<string>? text = null)
    {
        object[] items = data.Cast<object>().ToArray();
        // All items are checked before construction, so a single non-Fraction rejects the whole
        // list.
        foreach(var item in items) { if(!isFraction(item)) { throw new ArgumentException($"\"{item}\" is not a Fraction."); } }
        return new(items, text?.ToArray(), null, null, fractionComparer);
    }
}
