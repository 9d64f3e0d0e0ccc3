/*
 * Compares fraction-like dynamic objects by calling their __eq__ method, and hashes them by
 * numerator XOR denominator.
 */
#nullable enable

using System.Collections.Generic;

namespace Pages;

internal class FractionEqualityComparer : IEqualityComparer<object>
{
	public int GetHashCode(dynamic obj)
	{
		return (int)(obj.numerator ^ obj.denominator);
	}

	public bool Equals(dynamic? x, object? y)
	{
		return (bool)x?.__eq__(y);
	}
}
