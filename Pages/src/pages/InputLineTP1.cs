/*
 * Parses one text line into a register address, a data value and an optional mask, trying three
 * patterns in a fixed order and recording which one matched. The data digits go to a
 * caller-supplied parser that returns both address and data. For CaseA and CaseB, the address
 * written before the data is parsed separately and compared with the parser's address to set
 * AddressConflict. Setting RegSize afterwards derives RegMask and sets RegSizeConflict when Data
 * has bits above the register width. The two Get...String methods format those conflicts for
 * reporting.
 */
using System.Text.RegularExpressions;

namespace Pages
{
	internal partial class InputLineTP1 : IInputLine
	{
		const System.Globalization.NumberStyles asHex = System.Globalization.NumberStyles.HexNumber;

		private string Line { get; init; }
		private int LineNo { get; init; }
		public uint Address { get; init; }
		public ulong Data { get; init; }
		public ulong LineMask { get; init; }
		public bool AddressConflict { get; init; }
		public ulong XOR { get; set; }
		public bool RegSizeConflict { get; private set; }

		private ulong _regMask = 0xFFFFFFFFFFFFFFFF;
		public ulong RegMask => _regMask;
		private int _regSize = 64;
		public int RegSize {
			get => _regSize;
			set {
				_regSize = value;
				// A shift by 64 would wrap to a zero shift on a ulong, so 64 is special-cased to
				// all ones; for example, value 12 gives (1 << 12) - 1 = 0xFFF.
				_regMask = (value == sizeof(ulong) * 8 ? 0xFFFFFFFFFFFFFFFF : ((ulong)1 << value) - 1);
				// Conflict when masking drops bits; for example, Data 0x1234 with RegSize 12 keeps
				// only 0x234, so this is true.
				RegSizeConflict = ((_regMask & Data) == Data ? false : true);
			}
		}

		private enum LineFormat {
			CaseA,
			CaseB,
			CaseC
		}
		private LineFormat Format { get; init; }

		/// <summary>
		/// CaseA takes a decimal address after R, then data written as a 0 with an optional x
		/// before the hex digits, then an optional mask after an optional &amp;. There is no end
		/// anchor, so trailing text is ignored.
		/// </summary>
		[GeneratedRegex(@"^(R(?<address>[0-9]+))[ \t]+(0x?(?<data>[0-9a-fA-F]+))[ \t]*&?[ \t]*(0x?(?<mask>[0-9a-fA-F]+))?")]
		private static partial Regex RegexCaseA();

		/// <summary>
		/// CaseB needs R0x with a hex address and 0x before the data and the mask. "R0x..." cannot
		/// match CaseA because that pattern needs whitespace right after the decimal digits.
		/// </summary>
		[GeneratedRegex(@"^(R0x(?<address>[0-9a-fA-F]+))[ \t]+(0x(?<data>[0-9a-fA-F]+))[ \t]*&?[ \t]*(0x(?<mask>[0-9a-fA-F]+))?")]
		private static partial Regex RegexCaseB();

		/// <summary>
		/// CaseC has no written address, so Address comes only from inputParser.
		/// </summary>
		[GeneratedRegex(@"^(0x(?<data>[0-9a-fA-F]+))[ \t]*&?[ \t]*(0x(?<mask>[0-9a-fA-F]+))?")]
		private static partial Regex RegexCaseC();

		/// <summary>
		/// Renders the address in the notation of the matched format; CaseC falls back to decimal.
		/// </summary>
		public string HexAddressString => Format switch {
			LineFormat.CaseB => $"R0x{Address:X}",
			_ => $"R{Address}"
		};

		/// <summary>
		/// Holds the address as written before the data; for CaseC it copies Address, so no
		/// conflict can arise.
		/// </summary>
		private readonly uint compareAddress;

		public InputLineTP1(string line, int lineNo, Func<string, (uint, ulong)> inputParser)
		{
			Line = line.Trim(); // Cleanup any leading or trailing whitespace
			LineNo = lineNo;

			Match match;

			// Order matters because the first pattern that matches decides Format and which groups
			// are present.
			if ((match = RegexCaseA().Match(Line)).Success) // First match type
				Format = LineFormat.CaseA;

			else if ((match = RegexCaseB().Match(Line)).Success) // Second match type
				Format = LineFormat.CaseB;

			else if ((match = RegexCaseC().Match(Line)).Success) // Third match type
				Format = LineFormat.CaseC;

			else
				throw new Exception($"Line {LineNo}: \"{Line}\" does not match any recognized parser formats."); // ERROR, this shouldn't happen as there is no default behavior

			// Only the hex digits, without their prefix, reach the parser, and it must yield both
			// the address and the data.
			var data = inputParser(match.Groups["data"].Value); // Intake differently-formatted address + data and parse it appropriately

			Address = data.Item1;
			Data = data.Item2;

			if (match.Groups["mask"].Success) { // Intake a mask to check for unwanted bits

				// HexNumber parsing fails once the value overflows 64 bits (more than 16
				// significant digits), which is what the message reports as 8 bytes.
				if (!ulong.TryParse(match.Groups["mask"].Value, asHex, null, out ulong mask))
					throw new Exception($"Line {LineNo}: 0x{match.Groups["mask"].Value} exceeds maximum allowable size (8 bytes).");
				LineMask = mask;
			}
			else LineMask = 0xFFFFFFFFFFFFFFFF;

			// uint.Parse throws OverflowException for a written address beyond 32 bits.
			compareAddress = Format switch {
				LineFormat.CaseA => uint.Parse(match.Groups["address"].Value),
				LineFormat.CaseB => uint.Parse(match.Groups["address"].Value, System.Globalization.NumberStyles.HexNumber),
				_ => Address
			};
			AddressConflict = (Address == compareAddress ? false : true);
		}

		/// <summary>
		/// Meaningful only when AddressConflict is true; CaseC never conflicts, so its branch is a
		/// placeholder.
		/// </summary>
		public string GetAddressConflictString() => $"Line {LineNo}: {Format switch {
			LineFormat.CaseA => $"first item is R{compareAddress}, but address embedded in second item is R{Address}.",
			LineFormat.CaseB => $"first item is R0x{compareAddress:X}, but address embedded in second item is R0x{Address:X}.",
			_ => "<\"unreachable\">"
			} }";
		/// <summary>
		/// Uses the mask from the most recent RegSize assignment.
		/// </summary>
		public string GetRegSizeConflictString() => $"Line {LineNo}: original data (0x{Data:X}) truncated by register size (mask = 0x{RegMask:X})";
	}
}
