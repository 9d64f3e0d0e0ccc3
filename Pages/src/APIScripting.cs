/*
 * Turns a sequence of boxed integers of mixed runtime types into a list of ulong or uint. Each
 * element is matched by its runtime type and reduced to the low 64 or 32 bits, so out-of-range and
 * negative values wrap instead of being rejected. Any other element type throws.
 */
namespace API;

internal static class CoercePythonList {
    /// <summary>
    /// BigInteger masks use two's-complement semantics with infinite sign extension, so the masked
    /// value always fits the explicit cast; e.g. -1 &amp; _BigMaxUInt32 gives 4294967295.
    /// </summary>
    private static readonly System.Numerics.BigInteger _BigMaxUInt32 = new(uint.MaxValue);
    private static readonly System.Numerics.BigInteger _BigMaxUInt64 = new(ulong.MaxValue);

    internal static List<ulong> ToULong(IEnumerable<object> values, string argName) {
        var result = new List<ulong>();
        foreach (var x in values) {
            switch (x) {
            // In the default unchecked context, negative values sign-extend: -1 becomes
            // 18446744073709551615.
            case int n: result.Add((ulong) n);      break;
            case System.Numerics.BigInteger n: result.Add((ulong) (n & _BigMaxUInt64)); break;
            case ulong  n: result.Add(n);           break;
            case byte   n: result.Add(n);           break;
            case sbyte  n: result.Add((ulong) n);   break;
            case ushort n: result.Add(n);           break;
            case short  n: result.Add((ulong) n);   break;
            case uint   n: result.Add(n);           break;
            case long   n: result.Add((ulong) n);   break;
            case Int128 n: result.Add((ulong) (n & ulong.MaxValue)); break;
            case UInt128 n: result.Add((ulong) (n & ulong.MaxValue)); break;
            // result.Count equals the failing element's index, because every earlier element added
            // exactly one entry.
            default: throw new InvalidCastException($"{argName}[{result.Count}] ({x}, {x.GetType().Name}) is not a recognized numeric type.");
            }
        }
        return result;
    }

    internal static List<uint> ToUInt(IEnumerable<object> values, string argName) {
        var result = new List<uint>();
        foreach (var x in values) {
            switch (x) {
            case int n: result.Add((uint) n);       break;
            case System.Numerics.BigInteger n: result.Add((uint) (n & _BigMaxUInt32)); break;
            case uint   n: result.Add(n);           break;
            case byte   n: result.Add(n);           break;
            case sbyte  n: result.Add((uint) n);    break;
            case ushort n: result.Add(n);           break;
            case short  n: result.Add((uint) n);    break;
            // Narrowing keeps only the low 32 bits; 0x1_0000_0007 becomes 7.
            case long   n: result.Add((uint) n);    break;
            case ulong  n: result.Add((uint) n);    break;
            case Int128 n: result.Add((uint) (n & uint.MaxValue)); break;
            case UInt128 n: result.Add((uint) (n & uint.MaxValue)); break;
            default: throw new InvalidCastException($"{argName}[{result.Count}] ({x}, {x.GetType().Name}) is not a recognized numeric type.");
            }
        }
        return result;
    }
}
