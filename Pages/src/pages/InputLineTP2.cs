/*
 * Parses one line into an address, data and an optional mask with a single anchored pattern. The
 * pattern accepts a decimal or 0x-hex address with an optional R, and data and mask in decimal,
 * 0x-hex or 0b-binary. Parts may be separated by spaces, tabs or commas. The address comes
 * straight from the line, so AddressConflict is always false. RegSize derives RegMask and
 * RegSizeConflict from Data in the same way as TP1.
 */
using System.Text.RegularExpressions;

namespace Pages
{
	internal partial class InputLineTP2 : IInputLine
	{
		const System.Globalization.NumberStyles asHex = System.Globalization.NumberStyles.HexNumber;
		const System.Globalization.NumberStyles asBin = System.Globalization.NumberStyles.BinaryNumber;

		public string Line { get; init; }
		public int LineNo { get; init; }
		public uint Address { get; init; }
		public ulong Data { get; init; }
		public ulong LineMask { get; init; }
		public ulong XOR { get; set; }
		
		public bool AddressConflict => false;
		public bool RegSizeConflict { get; private set; }

		private ulong _regMask = 0xFFFFFFFFFFFFFFFF;
		public ulong RegMask => _regMask;
		private int _regSize = 64;
		public int RegSize {
			get => _regSize;
			set {
				_regSize = value;
				// 64 maps to all ones because a shift by 64 would wrap to no shift; for example, 8
				// gives 0xFF.
				_regMask = (value == sizeof(ulong) * 8 ? 0xFFFFFFFFFFFFFFFF : ((ulong) 1 << value) - 1);
				RegSizeConflict = ((_regMask & Data) == Data ? false : true);
			}
		}

		/// <summary>
		/// Always decimal, whatever notation the line used.
		/// </summary>
		public string HexAddressString => $"R{Address}";

		/// <summary>
		/// The $ anchor makes any trailing text fail the match. Example: "R0x10, 0b1010 &amp; 0xF"
		/// gives hexAddr 10, binData 1010 and hexMask F, which is address 16, data 10 and mask 15.
		/// </summary>
		[GeneratedRegex("^(R?((0x(?<hexAddr>[0-9a-fA-F]+))|(?<decAddr>[0-9]+)))[ \\t,]+((0x(?<hexData>[0-9a-fA-F]+))|(?<decData>[0-9]+)|(0b(?<binData>[01]+)))[ \\t,]*&?[ \\t,]*(?<mask>(0x(?<hexMask>[0-9a-fA-F]+))|(?<decMask>[0-9]+)|(0b(?<binMask>[01]+)))?$")]
		private static partial Regex DataLine();

		public string GetAddressConflictString() => throw new NotImplementedException();
		public string GetRegSizeConflictString() => $"Line {LineNo}: original data (0x{Data:X}) truncated by register size (mask = 0x{RegMask:X})";

		public InputLineTP2(string line, int lineNo) {
			Line = line.Trim(); // Cleanup any leading or trailing whitespace
			LineNo = lineNo;

			var match = DataLine().Match(Line);

			if (!match.Success)
				throw new Exception($"Line {LineNo}: \"{Line}\" does not match any recognized parser formats."); // ERROR, this shouldn't happen as there is no default behavior

			uint addr_byte;
			// At most one of the two address groups can succeed; TryParse fails when the digits
			// exceed the uint range, which produces the 32-bit error.
			if ((match.Groups["decAddr"].Success && uint.TryParse(match.Groups["decAddr"].Value, out addr_byte)) || (match.Groups["hexAddr"].Success && uint.TryParse(match.Groups["hexAddr"].Value, asHex, null, out addr_byte)))
				Address = addr_byte;
			else
				throw new TICSProException($"Line {LineNo}: \"{Line}\" address is not a 32-bit integer.");

			ulong data_result;
			// Exactly one data group matched; TryParse fails on overflow beyond 64 bits, or beyond
			// 64 binary digits for binary input.
			if ((match.Groups["hexData"].Success && ulong.TryParse(match.Groups["hexData"].Value, asHex, null, out data_result)) || (match.Groups["decData"].Success && ulong.TryParse(match.Groups["decData"].Value, out data_result)) || (match.Groups["binData"].Success && ulong.TryParse(match.Groups["binData"].Value, asBin, null, out data_result)))
				Data = data_result;
			else
				throw new TICSProException($"Line {LineNo}: \"{Line}\" data is not a 64-bit long.");

			// No mask means all bits pass, and the early return skips mask parsing.
			if (!match.Groups["mask"].Success) {
				LineMask = 0xFFFFFFFFFFFFFFFF;
				return;
			}

			// Reuses data_result as scratch space for the mask value.
			if ((match.Groups["hexMask"].Success && ulong.TryParse(match.Groups["hexMask"].Value, asHex, null, out data_result)) || (match.Groups["decMask"].Success && ulong.TryParse(match.Groups["decMask"].Value, out data_result)) || (match.Groups["binMask"].Success && ulong.TryParse(match.Groups["binMask"].Value, asBin, null, out data_result)))
				LineMask = data_result;
			else
				throw new TICSProException($"Line {LineNo}: \"{Line}\" mask is not a 64-bit long.");
		}
	}
}
