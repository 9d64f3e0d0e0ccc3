using System.Numerics;

namespace INIParser
{
	/// Static class containing useful methods for configuration management.
	public static class INIUtilities
	{
		/// Helper for making what indexes will look like in .ini files, ensuring that everything has 2 decimal-places to preserve ordering.
		/// @returns A string of the input integer but with a preceding 0 if it was a single digit.
		public static string GetStrIndex<T>(T idx) where T : struct, IBinaryInteger<T>
			=> idx.ToString()?.PadLeft(2, '0') ?? "00";
	}
}
