/*
 * Declares variable type tags, UI update kinds, and an internal input-line contract that carries
 * address, data and mask values and reports conflicts.
 */
using System.Numerics;

namespace Pages {
    public enum UIUpdateType { iValue, fValue, sValue, none }

    /// <summary>
    /// Numeric kinds use 1 through 14, None is 0 and every non-numeric kind is negative, so the
    /// sign alone tells numeric kinds from the others.
    /// </summary>
    public enum VariableType {
        None = 0,
        #region Numeric
        U8 = 1,
        U16 = 2,
        U32 = 3,
        U64 = 4,
        U128 = 5,
        I8 = 6,
        I16 = 7,
        I32 = 8,
        I64 = 9,
        I128 = 10,
        BigInt = 11,
        Half = 12,
        Single = 13,
        Double = 14,
        #endregion Numeric

        #region Str
        String = -1,
        #endregion Str

        #region Frac
        Fraction = -2,
        #endregion Frac

        #region Button
        Button = -3,
        #endregion Button

        #region Table
        Table = -4,
        #endregion Table

        #region Graph
        Graph = -5,
        #endregion Graph

        #region Bool
        Boolean = -6,
        #endregion

        #region Aliases
        /// <summary>
        /// Aliases share the values of their targets: Int and Integer both equal I32 (8), and Float
        /// equals Double (14).
        /// </summary>
        Int = I32,
        Integer = I32,
        Float = Double,
        Str = String,
        Frac = Fraction,
        Bool = Boolean
        #endregion
    };

    internal interface IInputLine {
        internal uint Address { get; init; }
        internal ulong Data { get; init; }
        internal ulong LineMask { get; init; }
        internal ulong RegMask { get; }
        internal ulong XOR { get; set; }
        internal bool AddressConflict { get; }
        internal bool RegSizeConflict { get; }
        internal int RegSize { get; set; }
        internal string HexAddressString
        {
            get;
        }

        internal string GetAddressConflictString();
        internal string GetRegSizeConflictString();
    }
}
