/*
 * Describes one included configuration file as a tree node and orders these nodes for display. The
 * constructor packs the ordering rules into a single sort key. Compare then orders nodes by that
 * key and falls back to the label.
 */
#nullable enable

using System.Collections.Generic;

namespace Pages;

public class IncludedConfigViewModel : IComparer<IncludedConfigViewModel?>, IComparable
{
	public string File { get; init; }
	public string Label { get; init; }
	public bool TIDefined { get; init; }
	public uint MenuOrder { get; init; }
	public IncludedConfigViewModel[] Children { get; init; }

	private readonly ulong _sortKey;

	public IncludedConfigViewModel(string file, string label, bool tiDefined, uint menuOrder = 0, IncludedConfigViewModel[]? children = null) {
		File = file;
		Label = label;
		TIDefined = tiDefined;
		MenuOrder = menuOrder;
		Children = children ?? [];

		// Key layout: bit 33 is set when the file is not TI-defined, bit 32 is set for a .tcs
		// file, and the low 32 bits hold menuOrder. For example, TI-defined "a.tcs" with order 5
		// gets 2^32+5, while non-TI "b.cfg" with order 0 gets 2^33, so "a.tcs" sorts first.
		if (!tiDefined)
			_sortKey |= 1ul << 33;

		if (file.EndsWith(".tcs", System.StringComparison.OrdinalIgnoreCase))
			_sortKey |= 1ul << 32;
			
		_sortKey |= menuOrder;
	}



	#region IComparer<IncludedConfigViewModel?>
	public int Compare(IncludedConfigViewModel? x, IncludedConfigViewModel? y) {
		if (x is null && y is null) return 0;
		// A null node sorts before any non-null node.
		if (x is null) return -1;
		if (y is null) return 1;

		if (x._sortKey < y._sortKey) return -1;
		if (x._sortKey > y._sortKey) return 1;

		// fallback: alphabetic order
		return string.Compare(x.Label, y.Label);
	}

	public int CompareTo(object? obj) {
		// Any object that is not a node compares as less.
		if (obj is not IncludedConfigViewModel other) return -1;
		return Compare(this, other);
	}
	#endregion IComparer<IncludedConfigViewModel?>
}
