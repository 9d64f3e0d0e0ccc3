/*
 * Describes how a field's bits are laid out over one or more registers. Each index pairs a
 * register address with a bit width, an offset within that register (MapOffset), an offset within
 * the field (FieldOffset) and a precomputed mask of the register bits covered. TotalWidth is the
 * sum of the widths and sets MaximumValue. HitTest finds the first segment on an address whose
 * mask overlaps the given bits.
 */
namespace Pages
{
	public readonly struct SpanMapping
	{
		public readonly uint[] Address; // The address targeted by the linked register. This can be more than one physical register in the case of discontinuous spanning
		public readonly uint[] Width; // The width in bits of a discontinuous span
		public readonly int[] MapOffset; // The offset of data from LSB in multi-register address spaces
		public readonly int[] FieldOffset;
		public readonly ulong[] MapMask; // Value masks for fields in multi-register address spaces
		public readonly uint TotalWidth;

		/// <summary>
		/// Allocates arrays of the given length to fill in later; every MapMask entry stays zero
		/// until it is set.
		/// </summary>
		public SpanMapping(int size, uint totalWidth) {
			Address = new uint[size];
			Width = new uint[size];
			MapOffset = new int[size];
			FieldOffset = new int[size];
			MapMask = new ulong[size];
			TotalWidth = totalWidth;
		}
		public SpanMapping(uint address, uint mapOffset, uint fieldOffset, uint width) {
			Address = [ address ];
			Width = [ width ];

			MapOffset = [(int) mapOffset];
			FieldOffset = [(int) fieldOffset];
			// Widths of 64 or more get all ones because a 64-bit shift is not possible; for
			// example, width 4 at mapOffset 8 gives 0xF << 8 = 0xF00.
			ulong temp = (ulong) (width < 64 ? ((1L << (int) width) - 1) : ~0L);
			MapMask = [ temp << ((int) mapOffset)];

			TotalWidth = width;
		}
		/// <summary>
		/// Address and Width reference the caller's arrays; all four arrays must be at least
		/// address.Length long.
		/// </summary>
		public SpanMapping(uint[] address, uint[] mapOffset, uint[] fieldOffset, uint[] width) {
			Address = address;
			Width = width;

			int size = address.Length;

			MapOffset = new int[size];
			FieldOffset = new int[size];
			MapMask = new ulong[size];

			uint total = 0;

			for (int i = 0; i < size; i++) {
				MapOffset[i] = (int) mapOffset[i];
				FieldOffset[i] = (int) fieldOffset[i];
				ulong temp = (ulong)(width[i] < 64 ? ((1L << (int) width[i]) - 1) : ~0L);
				MapMask[i] = temp << (MapOffset[i]);
				// For example, widths 8 and 4 over two registers give a TotalWidth of 12.
				total += width[i];
			}
			TotalWidth = total;
		}
		public SpanMapping(ReadOnlySpan<uint> address, ReadOnlySpan<uint> mapOffset, ReadOnlySpan<uint> fieldOffset, ReadOnlySpan<uint> width) {
			// This overload copies the spans into new arrays.
			Address = address.ToArray();
			Width = width.ToArray();

			int size = address.Length;

			MapOffset = new int[size];
			FieldOffset = new int[size];
			MapMask = new ulong[size];

			uint total = 0;

			for (int i = 0; i < address.Length; i++) {
				MapOffset[i] = (int)mapOffset[i];
				FieldOffset[i] = (int)fieldOffset[i];
				ulong temp = (ulong)(width[i] < 64 ? ((1L << (int) width[i]) - 1) : ~0L);
				MapMask[i] = temp << (MapOffset[i]);
				total += width[i];
			}
			TotalWidth = total;
		}

		/// <summary>
		/// A TotalWidth of 12 gives 0xFFF, and 64 or more gives all ones.
		/// </summary>
		public ulong MaximumValue => (TotalWidth >= 64 ? ~0UL : ((1UL << (int)TotalWidth) - 1));
		public int SpanCount => Address.Length;

		/// <summary>
		/// Returns the index of the first segment on that address that overlaps mask, or -1 when
		/// none does.
		/// </summary>
		public int HitTest(uint address, ulong mask) {
			for (int i = 0; i < Address.Length; i++)
				if ((Address[i] == address) && (MapMask[i] & mask) != 0)
					return i;

			return -1;
		}
	}
}
