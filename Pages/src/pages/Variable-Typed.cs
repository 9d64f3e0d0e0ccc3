using System.Collections;

using System.Diagnostics.CodeAnalysis;

using System.Globalization;
using System.Numerics;

using static Pages.NumericVariableData;

namespace Pages
{
    /// <summary>
    /// Non-float Numeric Variable type.
    /// </summary>
    /// <remarks>
    /// Call Dispose method when not in use.<br/>
    /// MinValue &amp; MaxValue inclusive.<br/>
    /// Data stored in Value property. Use casts when retrieving for comparisons.
    /// </remarks>
    /// <param name="device">The device this variable applies to.</param>
    /// <param name="selfDestructFunction">Delegate function for <see cref="IDV2{T}.Dispose"/> method.</param>
    /// <param name="name">The names of this variable (case-insensitive).</param>
    /// <param name="description">A friendly name to be used for display purposes.</param>
    /// <param name="isStateStored">True if the value should be saved to and loaded from state files.</param>
    /// <param name="minValue">Optional. Defaults to largest range of declared type.</param>
    /// <param name="maxValue">Optional. Defaults to largest range of declared type.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="minValue"/> or <paramref name="maxValue"/> are inconsistent in their assignment.</exception>
    public class IntegerVariable<T> : DV2T<T>, IDV2Numeric<T>
        where T : struct, IBinaryInteger<T>
    {
        /// <summary>
        /// Delegates to the public constructor, so profile data gets the same minimum/maximum
        /// check.
        /// </summary>
        internal IntegerVariable(Device device, Action<IDV2<T>>? selfDestructFunction, NumericVariableData<T> data) :
            this(device,
                selfDestructFunction,
                data.Name, data.Description, data.SaveState,
                data.Minimum, data.Maximum)
        { }

        public IntegerVariable(Device device, Action<IDV2<T>>? selfDestructFunction, string name, string description,
            bool isStateStored, T minValue, T maxValue) : base(device, selfDestructFunction, name, description, isStateStored)
        {
            // Equal bounds are allowed and give a single-value variable. Only a minimum greater
            // than the maximum is rejected.
            if (minValue > maxValue)
                throw new ArgumentOutOfRangeException(nameof(minValue), $"{name}: minimum {minValue} is greater than maximum {maxValue}.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        #region NumericVariableInterface
        protected BigInteger _minValue;
        protected BigInteger _maxValue;

        /// <summary>
        /// Inclusive, always serializable or convertable to <typeparamref name="T"/>.
        /// </summary>
        public T MinValue { get; init; }

        /// <summary>
        /// Inclusive, always serializable or convertable to <typeparamref name="T"/>.
        /// </summary>
        public T MaxValue { get; init; }

        /// <summary>
        /// Only a range of exactly 0..1 qualifies; 0..2 or 1..1 do not.
        /// </summary>
        public bool CanBeACheckBox => MinValue == T.Zero && MaxValue == T.One;
        /// <summary>
        /// Any nonzero value reads as checked; setting writes exactly 0 or 1.
        /// </summary>
        public bool IsChecked { get => Value != T.Zero; set => Value = value ? T.One : T.Zero; }
        public bool NumericValidate(string input) => TryParseInteger(input, MinValue, MaxValue, out _);
        /// <summary>
        /// Value is assigned only after the text parses and lies within MinValue..MaxValue, so
        /// rejected input leaves the current value unchanged. Step receives the same bounds.
        /// </summary>
        public bool NumericParse(string input, NumericParseAction action = NumericParseAction.None)
        {
            if (!TryParseInteger(input, MinValue, MaxValue, out T value))
                return false;
            Value = Step(value, MinValue, MaxValue, action);
            return true;
        }
        public override bool Validate(string text)
        {
            return NumericValidate(text);
        }
        /// <summary>
        /// For user display. Guaranteed valid for <see cref="Validate(string)"/>.
        /// </summary>
        public string NumericDisplay()
        {
            // Uses the file format, so the displayed text always parses back through Validate.
            return this.Serialize();
        }

        /// <summary>
        /// For generic access to get and set operations of <see cref="Value"/>.
        /// </summary>
        public object iValue { get => Value; set => Value = (T)(dynamic)value; }
        #endregion

        /// <summary>
        /// For basic types: nothing else.
        /// Represented as numbers, not text.
        /// </summary>
        public override string Serialize()
        {
            // Invariant culture keeps the stored text independent of the user's locale. For
            // example, 1000 is written as "1000" with no group separator.
            return Value.ToString("G", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// For basic types: nothing else.
        /// Represented as numbers, not text.
        /// </summary>
        public override bool Deserialize(string value)
        {
            // Goes through the range check, so a stored value outside MinValue..MaxValue makes
            // this return false and leaves Value as it was.
            return this.NumericParse(value, NumericParseAction.None);
        }
    }
    /// <summary>
    /// Non-float Numeric Variable type with attached option lists.
    /// </summary>
    /// <remarks>
    /// Call Dispose method when not in use.
    /// MinValue &amp; MaxValue inclusive.<br/>
    /// Data stored in Value property. Use casts when retrieving for comparisons.
    /// </remarks>
    /// <param name="device">Reference to device class.</param>
    /// <param name="selfDestructFunction">Delegate function for <see cref="IDV2{T}.Dispose"/> method.</param>
    /// <param name="name">The names of this variable (case-insensitive).</param>
    /// <param name="description">A friendly name to be used for display purposes.</param>
    /// <param name="isStateStored">True if the value should be saved to and loaded from state files.</param>
    /// <param name="minValue">Optional. Defaults to largest range of declared type.</param>
    /// <param name="maxValue">Optional. Defaults to largest range of declared type.</param>
    /// <param name="isDynamicSelector">Whether or not the selectors can be cleared and reassigned at will.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="minValue"/> or <paramref name="maxValue"/> are inconsistent in their assignment.</exception>
    public class IntegerSelectorVariable<T> : DV2TSelector<T>, IDV2Numeric<T>
        where T : struct, IBinaryInteger<T>
    {
        /// <summary>
        /// The chained constructor leaves the item lists empty, and they are filled here. A dynamic
        /// selector starts with one empty list under the empty key and ignores SelectorDatas.
        /// </summary>
        internal IntegerSelectorVariable(Device device, Action<IDV2<T>>? selfDestructFunction, NumericSelectorVariableData<T> data) :
        this(device,
            selfDestructFunction,
            data.Name, data.Description, data.SaveState,
            data.Minimum, data.Maximum, data.IsDynamicSelector)
        {
            if (data.IsDynamicSelector)
            {
                _items[string.Empty] = GenericSelectorData.NewNumeric<T>([], []);
                return;
            }

            // A static selector takes every list from the profile data, keyed as given.
            foreach (var d in data.SelectorDatas)
                _items[d.Key] = GenericSelectorData.NewNumeric(d);
        }

        public IntegerSelectorVariable(Device device, Action<IDV2<T>>? selfDestructFunction, string name, string description,
            bool isStateStored, T minValue, T maxValue, bool isDynamicSelector) : base(device, selfDestructFunction, name, description, isStateStored, isDynamicSelector)
        {
            if (minValue > maxValue)
                throw new ArgumentOutOfRangeException(nameof(minValue), $"{name}: minimum {minValue} is greater than maximum {maxValue}.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        #region NumericVariableInterface
        protected BigInteger _minValue;
        protected BigInteger _maxValue;

        /// <summary>
        /// Inclusive, always serializable or convertable to <typeparamref name="T"/>.
        /// </summary>
        public T MinValue { get; init; }

        /// <summary>
        /// Inclusive, always serializable or convertable to <typeparamref name="T"/>.
        /// </summary>
        public T MaxValue { get; init; }

        public bool CanBeACheckBox => MinValue == T.Zero && MaxValue == T.One;
        public bool IsChecked { get => Value != T.Zero; set => Value = value ? T.One : T.Zero; }
        public bool NumericValidate(string input) => TryParseInteger(input, MinValue, MaxValue, out _);
        public bool NumericParse(string input, NumericParseAction action = NumericParseAction.None)
        {
            if (!TryParseInteger(input, MinValue, MaxValue, out T value))
                return false;
            Value = Step(value, MinValue, MaxValue, action);
            return true;
        }
        public override bool Validate(string text)
        {
            return NumericValidate(text);
        }

        /// <summary>
        /// For user display. Guaranteed valid for <see cref="Validate(string)"/>.
        /// </summary>
        public string NumericDisplay()
        {
            // Gives the same text as Serialize, so it always passes Validate.
            return Value.ToString("G", CultureInfo.InvariantCulture);
        }
        #endregion

        /// <summary>
        /// For basic types: nothing else.
        /// Represented as numbers, not text.
        /// </summary>
        public override string Serialize()
        {
            return Value.ToString("G", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// For basic types: nothing else.
        /// Represented as numbers, not text.
        /// </summary>
        public override bool Deserialize(string value)
        {
            return this.NumericParse(value, NumericParseAction.None);
        }
        /// <summary>
        /// For generic access to get and set operations of <see cref="Value"/>.
        /// </summary>
        public object iValue { get => Value; set => Value = (T)(dynamic)value; }

        /// <summary>
        /// Only dynamic selectors accept new items. The whole empty-key list is replaced, and the
        /// UI refresh happens only after the new list was built.
        /// </summary>
        public override void SetItems(IEnumerable data, IEnumerable<string>? text = null)
        {
            if (!IsDynamic)
                throw new InvalidOperationException($"Cannot set {Name} items: Non-dynamic selectors cannot be updated after profile loading time.");
            try
            {
                // Any construction failure is rethrown as TICSProException with the cause
                // attached, and the previous list stays in place.
                _items[string.Empty] = GenericSelectorData.NewNumeric<T>(data, text);
            }
            catch (Exception ex)
            {
                throw new TICSProException(
                    $"Selector {Name} failed to SetItems: {ex.Message}",
                    ex, ExceptionSeverity.Unknown);
            }

            RefreshUIControls();
        }

        public override void SetItems(T[] data, string[]? text = null)
        {
            if (!IsDynamic)
                throw new InvalidOperationException($"Cannot set {Name} items: Non-dynamic selectors cannot be updated after profile loading time.");
            try
            {
                // A null text array builds the list from the values alone.
                _items[string.Empty] = text == null ? GenericSelectorData.NewNumeric(data) : GenericSelectorData.NewNumeric(data, text);
            }
            catch (Exception ex)
            {
                throw new TICSProException(
                    $"Selector {Name} failed to SetItems: {ex.Message}",
                    ex, ExceptionSeverity.Unknown);
            }

            RefreshUIControls();
        }
    
        public override void LoadItems(INIParser.Section section)
        {
            if (!IsDynamic)
                throw new InvalidOperationException($"Cannot load items into {Name}: Non-dynamic selectors do not support loading items.");
            // A missing COUNT gives zero items. A negative count makes the array allocation throw
            // before the try block below, so it is not wrapped.
            int count = section.GetInteger<int>("COUNT", false, 0);
            T[] dDat = new T[count];
            string[] sDat = new string[count];
            for (int i = 0; i < count; i++)
            {
                string istr = i.GetStrIndex();
                // Missing VALDEF or VAL entries fall back to default(T) and an empty string, so
                // every index below COUNT gets an item.
                dDat[i] = section.GetInteger<T>($"VALDEF{istr}", false, default(T));
                sDat[i] = section.GetString($"VAL{istr}", false, string.Empty);
            }

            try
            {
                _items[string.Empty] = sDat == null ? GenericSelectorData.NewNumeric(dDat) : GenericSelectorData.NewNumeric(dDat, sDat);
            }
            catch (Exception ex)
            {
                throw new TICSProException(
                    section.OnError + ex.Message,
                    ex, ExceptionSeverity.Unknown);
            }

            RefreshUIControls();
        }
    }


    internal static class FieldHelper
    {
        /// <summary>
        /// Builds the multi-line Metadata text for a field: total width, access type, byte order,
        /// and one line per mapped segment in Address order.
        /// </summary>
        internal static string MakeFieldMetadata(SpanMapping s, AccessPolicy p)
        {
            // Byte order is judged from consecutive addresses. Non-decreasing addresses give
            // "LSByte First", non-increasing give "MSByte First", and mixed give "See below". A
            // single or repeated address prints no order line.
            bool allsame = s.Address.Length == 1 || s.Address.All(x => x == s.Address[0]);
            bool lsbFirst = true, msbFirst = true;
            for (int i = 0; i < s.Address.Length - 1; i++)
                if (s.Address[i] < s.Address[i + 1]) msbFirst = false;
                else if (s.Address[i] > s.Address[i + 1]) lsbFirst = false;
            string v1 = (allsame || lsbFirst && msbFirst) ?
                    string.Empty : (lsbFirst ?
                    "LSByte First" : (msbFirst ?
                    "MSByte First" : "See below"));

            string meta = $"Total Bit Width: {s.TotalWidth}\r\n" +
                $"Access Type: {GetAccessPolicyStringFromEnum(p)}\r\n" +
                (!string.IsNullOrEmpty(v1) ? $"I/O order: {v1}\r\n" : "") +
                $"Full Mapping (in order):\r\n\r\n FIELD         MAP";
            // Example: FieldOffset 4, Width 3, MapOffset 0 and Address 5 print "[ 6: 4]" and then
            // "R5[ 2: 0]". A width-1 segment at bit 4 prints "[    4]".
            for (int i = 0; i < s.Address.Length; i++)
            {
                // The top bit of each span is offset + width - 1, so a span of width 1 has equal
                // ends and prints as a single index.
                int owidth = (int)s.Width[i];
                int ooffset = s.FieldOffset[i];
                int ofield = s.FieldOffset[i] + owidth - 1;
                string v2 = (ooffset == ofield ?
                    $"[{ooffset,5}]" : $"[{ofield,2}:{ooffset,2}]");
                ooffset = s.MapOffset[i];
                int oaddr = s.MapOffset[i] + owidth - 1;
                string r1 = (ooffset == oaddr ?
                    $"R{s.Address[i]}[{ooffset,5}]" : $"R{s.Address[i]}[{oaddr,2}:{ooffset,2}]");
                meta += $"\r\n{v2,-11}{r1,12}";

            }
            return meta;
        }
        private static string GetAccessPolicyStringFromEnum(AccessPolicy ap)
        {
            string guiCode = "";
            int x = (int)ap;
            // Reserved is a flag test, and Constant takes precedence over Initializer. The low two
            // bits then pick the access letters; for example, Reserved with low bits 3 gives
            // "RSVD-W1C".
            if ((x & (int)AccessPolicy.Reserved) > 0)
                guiCode += "RSVD-";
            if ((x & (int)AccessPolicy.Constant) > 0)
                guiCode += "CONST-";
            else
                if ((x & (int)AccessPolicy.Initializer) > 0)
                guiCode += "INIT-";
            // All four values of two bits are covered, so exactly one access suffix is always
            // appended.
            switch (x & 3)
            {
                case 0: guiCode += "RW"; break;
                case 1: guiCode += "R"; break;
                case 2: guiCode += "W"; break;
                case 3: guiCode += "W1C"; break;
            }
            return guiCode;
        }

        /// <summary>
        /// Returns a selector data representing each register in the mapping.
        /// </summary>
        internal static GenericSelectorData<ulong> AttachRawRegistersRepresentation(SpanMapping mapping, ulong[] data, string[] text)
        {
            // There is one entry for every value from 0 to MaximumValue inclusive, so each array
            // holds MaximumValue + 1 items.
            var maxVal = mapping.MaximumValue;

            string[] sDat = new string[maxVal + 1];
            ulong[] dDat = new ulong[maxVal + 1];

            ulong pos = 0;
            // Sorting by value lets one forward walk match items to positions. Values above
            // MaximumValue are never reached and are left out.
            using var existsInMaxMapped = data.Zip(text).OrderBy(x => x.Item1).GetEnumerator();

            // With no items at all, the loop is skipped and the arrays keep their default entries.
            if (existsInMaxMapped.MoveNext())
            {
                (ulong val, string tex) = existsInMaxMapped.Current;
                while (pos <= maxVal)
                {
                    dDat[pos] = pos;
                    if (pos == val) // value exists
                    {
                        string poses = $"{val}: ";
                        // Text that already starts with "n: " is kept as it is; otherwise the
                        // prefix is added. Example: maximum 3 with items 2 "B" and 0 "A" gives "0:
                        // A", "1: Reserved", "2: B", "3: Reserved".
                        sDat[pos] = tex.StartsWith(poses) ? tex : poses + tex;

                        // Advances only after a match. Once the items run out, val keeps the last
                        // one, so every remaining position becomes Reserved.
                        if (existsInMaxMapped.MoveNext())
                            (val, tex) = existsInMaxMapped.Current;
                    }
                    else // value does not exist
                    {
                        sDat[pos] = $"{pos}: Reserved";
                    }
                    pos++;
                }
            }

            return GenericSelectorData.NewNumeric(dDat, sDat);
        }
    }
    /// <summary>
    /// A collection of one or more registers.
    /// </summary>
    /// <param name="device">The device this variable applies to.</param>
    /// <param name="selfDestructFunction">Delegate function for <see cref="IDV2{T}.Dispose"/> method.</param>
    /// <param name="name">The names of this variable (case-insensitive).</param>
    /// <param name="description">A friendly name to be used for display purposes.</param>
    /// <param name="mapping">The mapping between integer values and <see cref="RegisterArray"/> data.</param>
    /// <param name="policy">The <see cref="RegisterArray"/> access policy.</param>
    /// <param name="aliases">The alternate names of the children <see cref="RegisterArray"/>s.</param>
    public class Field
        : IntegerVariable<ulong>, IMappedField
    {
        internal Field(Device device, Action<IDV2<ulong>>? selfDestructFunction, NumericVariableData<ulong> data,
        SpanMapping mapping, AccessPolicy policy, string[] aliases
        ) : this(
            device, selfDestructFunction, data.Name, data.Description,
            mapping, policy, aliases)
        { }

        /// <summary>
        /// The range is fixed to 0..mapping.MaximumValue, and the value is never stored in state
        /// files.
        /// </summary>
        public Field(Device device, Action<IDV2<ulong>>? selfDestructFunction, string name, string description,
            SpanMapping mapping, AccessPolicy policy, string[] aliases
        ) : base(device, selfDestructFunction, name, description, false, 0, mapping.MaximumValue)
        {
            RegisterMapping = mapping;
            Policy = policy;
            Metadata = FieldHelper.MakeFieldMetadata(mapping, policy);
            Aliases = aliases;
        }

        public SpanMapping RegisterMapping { get; init; }
        public AccessPolicy Policy { get; init; }
        public string Metadata { get; init; }
        public string[] Aliases { get; init; }
    }
    /// <summary>
    /// A variable representing a field with selectable options.
    /// </summary>
    /// <param name="device">The device this variable applies to.</param>
    /// <param name="selfDestructFunction">Delegate function for <see cref="IDV2{T}.Dispose"/> method.</param>
    /// <param name="name">The names of this variable (case-insensitive).</param>
    /// <param name="description">A friendly name to be used for display purposes.</param>
    /// <param name="mapping">The mapping between integer values and <see cref="RegisterArray"/> data.</param>
    /// <param name="policy">The <see cref="RegisterArray"/> access policy.</param>
    /// <param name="aliases">The alternate names of the children <see cref="RegisterArray"/>s.</param>
    public class FieldSelector
        : IntegerSelectorVariable<ulong>, IMappedField
    {
        /// <summary>
        /// The chained constructor fills no items, so the profile lists are copied here before the
        /// raw-register view is derived from them.
        /// </summary>
        internal FieldSelector(Device device, Action<IDV2<ulong>>? selfDestructFunction, NumericSelectorVariableData<ulong> data,
            SpanMapping mapping, AccessPolicy policy, string[] aliases
        ) : this(
            device, selfDestructFunction, data.Name, data.Description,
            mapping, policy, aliases)
        {
            foreach (var d in data.SelectorDatas)
                _items[d.Key] = GenericSelectorData.NewNumeric(d);

            // Requires a list under the empty key. The raw-register view is built from it and
            // stored under "__RAWREGISTERS__" alongside the profile lists.
            var g = _items[string.Empty];
            _items["__RAWREGISTERS__"] = FieldHelper.AttachRawRegistersRepresentation(mapping, g.Data, g.Text);
        }

        /// <summary>
        /// Always a non-dynamic selector with range 0..mapping.MaximumValue, and never stored in
        /// state files.
        /// </summary>
        public FieldSelector(Device device, Action<IDV2<ulong>>? selfDestructFunction, string name, string description,
            SpanMapping mapping, AccessPolicy policy, string[] aliases
        ) : base(device, selfDestructFunction, name, description, false, 0, mapping.MaximumValue, false)
        {
            RegisterMapping = mapping;
            Policy = policy;
            Metadata = FieldHelper.MakeFieldMetadata(mapping, policy);
            Aliases = aliases;
        }

        public SpanMapping RegisterMapping { get; init; }
        public AccessPolicy Policy { get; init; }
        public string Metadata { get; init; }
        public string[] Aliases { get; init; }
    }







    /// <summary>
    /// A variable with only one possible type, a Float.
    /// </summary>
    /// <remarks>
    /// -Inf = min<br/>
    /// +Inf = max<br/>
    /// NaN = mid-scale<br/><br/>
    /// When using a non-standard encoding method, these cases may not apply.
    /// Check the <see cref="Encoding"/> for specifics.
    /// </remarks>
    /// <param name="device">The device this variable applies to.</param>
    /// <param name="selfDestructFunction">Delegate function for <see cref="IDV2{T}.Dispose"/> method.</param>
    /// <param name="name">The names of this variable (case-insensitive).</param>
    /// <param name="description">A friendly name to be used for display purposes.</param>
    /// <param name="isStateStored">True if the value should be saved to and loaded from state files.</param>
    /// <param name="minValue">Optional. Defaults to largest range of declared type.</param>
    /// <param name="maxValue">Optional. Defaults to largest range of declared type.</param>
    public class FloatVariable<T> : DV2T<T>, IDV2Numeric<T>
    where T : struct, IBinaryFloatingPointIeee754<T>
    {
        internal FloatVariable(Device device, Action<IDV2<T>>? selfDestructFunction, NumericVariableData<T> data)
            : this(device, selfDestructFunction, data.Name, data.Description,
                  data.SaveState, data.Minimum, data.Maximum)
        { }

        public FloatVariable(Device device, Action<IDV2<T>>? selfDestructFunction, string name, string description,
            bool isStateStored, T minValue, T maxValue) : base(device, selfDestructFunction, name, description, isStateStored)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }


        #region NumericVariableInterface
        /// <summary>
        /// Inclusive, always serializable or convertable to <typeparamref name="T"/>.
        /// </summary>
        public T MinValue { get; init; }

        /// <summary>
        /// Inclusive, always serializable or convertable to <typeparamref name="T"/>.
        /// </summary>
        public T MaxValue { get; init; }

        /// <summary>
        /// Float selectors can never be represented as a check box for most side effects.
        /// </summary>
        public bool CanBeACheckBox => false;
        /// <summary>
        /// CanBeACheckBox is false, yet IsChecked still works. Any nonzero value, including NaN,
        /// reads as checked.
        /// </summary>
        public bool IsChecked { get => Value != T.Zero; set => Value = value ? T.One : T.Zero; }
        public bool NumericValidate(string input) => TryParseFloat(input, MinValue, MaxValue, out _);
        public bool NumericParse(string input, NumericParseAction action = NumericParseAction.None)
        {
            // Value changes only when the text parses and lies within MinValue..MaxValue;
            // otherwise it is left untouched.
            if (!TryParseFloat(input, MinValue, MaxValue, out T value))
                return false;
            Value = Step(value, MinValue, MaxValue, action);
            return true;
        }
        public override bool Validate(string text)
        {
            if (NumericValidate(text))
                return true;
            return false;
        }
        /// <summary>
        /// For user display. Guaranteed valid for <see cref="Validate(string)"/>.
        /// </summary>
        public string NumericDisplay()
        {
            return this.Serialize();
        }
        #endregion

        public override string Serialize()
        {
            // Invariant "G" text parses back to the same value, so saved floats round-trip
            // regardless of locale.
            return Value.ToString("G", CultureInfo.InvariantCulture);
        }
        public override bool Deserialize(string value)
        {
            // Goes through the range check; a failure returns false and leaves Value unchanged.
            return this.NumericParse(value, NumericParseAction.None);
        }
        /// <summary>
        /// For generically accessing the value getter and setter.
        /// </summary>
        public T dValue { get => Value; set => Value = value; }
    }
    /// <summary>
    /// A float variable representing a set of discrete normalized values in the range [-1, 1]
    /// </summary>
    /// <remarks>
    /// -Inf = min<br/>
    /// +Inf = max<br/>
    /// NaN = mid-scale<br/><br/>
    /// The above applies only to calls to <see cref="Value"/>.<br/>
    /// When using a non-standard encoding method, these cases may not apply.
    /// Check the <see cref="Encoding"/> for specifics.
    /// </remarks>
    /// <param name="device">The device this variable applies to.</param>
    /// <param name="selfDestructFunction">Delegate function for <see cref="IDV2{T}.Dispose"/> method.</param>
    /// <param name="name">The names of this variable (case-insensitive).</param>
    /// <param name="description">A friendly name to be used for display purposes.</param>
    /// <param name="isStateStored">True if the value should be saved to and loaded from state files.</param>
    /// <param name="minValue">Optional. Defaults to largest range of declared type.</param>
    /// <param name="maxValue">Optional. Defaults to largest range of declared type.</param>
    /// <param name="isDynamicSelector">Whether or not the items can be cleared and reassigned at will.</param>
    public class FloatSelectorVariable<T>
        : DV2TSelector<T>, IDV2Numeric<T>
        where T : struct, IBinaryFloatingPointIeee754<T>
    {
        /// <summary>
        /// Same setup as the integer selector: a dynamic selector starts with one empty list, and a
        /// static one copies the profile lists.
        /// </summary>
        internal FloatSelectorVariable(Device device, Action<IDV2<T>>? selfDestructFunction, NumericSelectorVariableData<T> data)
            : this(device, selfDestructFunction, data.Name, data.Description, data.SaveState, data.Minimum, data.Maximum, data.IsDynamicSelector)
        {
            if (data.IsDynamicSelector)
            {
                _items[string.Empty] = GenericSelectorData.NewNumeric<T>([], []);
                return;
            }

            foreach (var d in data.SelectorDatas)
                _items[d.Key] = GenericSelectorData.NewNumeric(d);
        }

        public FloatSelectorVariable(Device device, Action<IDV2<T>>? selfDestructFunction, string name, string description,
            bool isStateStored, T minValue, T maxValue, bool isDynamicSelector) : base(device, selfDestructFunction, name, description, isStateStored, isDynamicSelector)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        /// <summary>
        /// Only dynamic selectors accept new items. A failed build is rethrown as TICSProException
        /// and keeps the old list; the UI refreshes only after success.
        /// </summary>
        public override void SetItems(IEnumerable data, IEnumerable<string>? text = null)
        {
            if (!IsDynamic)
                throw new InvalidOperationException($"Cannot set {Name} items: Non-dynamic selectors cannot be updated after profile loading time.");
            try
            {
                _items[string.Empty] = GenericSelectorData.NewNumeric<T>(data, text);
            }
            catch (Exception ex)
            {
                throw new TICSProException(
                    $"Selector {Name} failed to SetItems: {ex.Message}",
                    ex, ExceptionSeverity.Unknown);
            }

            RefreshUIControls();
        }
        public override void SetItems(T[] data, string[]? text = null)
        {
            if (!IsDynamic)
                throw new InvalidOperationException($"Cannot set {Name} items: Non-dynamic selectors cannot be updated after profile loading time.");
            try
            {
                _items[string.Empty] = text == null ? GenericSelectorData.NewNumeric(data) : GenericSelectorData.NewNumeric(data, text);
            }
            catch (Exception ex)
            {
                throw new TICSProException(
                    $"Selector {Name} failed to SetItems: {ex.Message}",
                    ex, ExceptionSeverity.Unknown);
            }

            RefreshUIControls();
        }

        public override void LoadItems(INIParser.Section section)
        {
            if (!IsDynamic)
                throw new InvalidOperationException($"Cannot load items into {Name}: Non-dynamic selectors do not support loading items.");
            // A missing COUNT means zero items, and missing VALDEF entries fall back to
            // default(T), which is zero.
            int count = section.GetInteger<int>("COUNT", false, 0);
            T[] dDat = new T[count];
            string[] sDat = new string[count];
            for (int i = 0; i < count; i++)
            {
                string istr = i.GetStrIndex();
                dDat[i] = section.GetFloatingPoint<T>($"VALDEF{istr}", false, default(T));
                sDat[i] = section.GetString($"VAL{istr}", false, string.Empty);
            }

            try
            {
                _items[string.Empty] = sDat == null ? GenericSelectorData.NewNumeric(dDat) : GenericSelectorData.NewNumeric(dDat, sDat);
            }
            catch (Exception ex)
            {
                throw new TICSProException(
                    section.OnError + ex.Message,
                    ex, ExceptionSeverity.Unknown);
            }

            RefreshUIControls();
        }


        #region NumericVariableInterface
        /// <summary>
        /// Inclusive, always serializable or convertable to <typeparamref name="T"/>.
        /// </summary>
        public T MinValue { get; init; }

        /// <summary>
        /// Inclusive, always serializable or convertable to <typeparamref name="T"/>.
        /// </summary>
        public T MaxValue { get; init; }

        /// <summary>
        /// Float selectors can never be represented as a check box for most side effects.
        /// </summary>
        public bool CanBeACheckBox => false;
        public bool IsChecked { get => Value != T.Zero; set => Value = value ? T.One : T.Zero; }
        public bool NumericValidate(string input) => TryParseFloat(input, MinValue, MaxValue, out _);
        public bool NumericParse(string input, NumericParseAction action = NumericParseAction.None)
        {
            if (!TryParseFloat(input, MinValue, MaxValue, out T value))
                return false;
            Value = Step(value, MinValue, MaxValue, action);
            return true;
        }
        public override bool Validate(string text)
        {
            if (NumericValidate(text))
                return true;
            return false;
        }
        /// <summary>
        /// For user display. Guaranteed valid for <see cref="Validate(string)"/>.
        /// </summary>
        public string NumericDisplay()
        {
            return this.Serialize();
        }
        #endregion

        public override string Serialize()
        {
            return Value.ToString("G", CultureInfo.InvariantCulture);
        }
        public override bool Deserialize(string value)
        {
            return this.NumericParse(value, NumericParseAction.None);
        }
        public T dValue { get => Value; set => Value = value; }

        /// <summary>
        /// Writes the same keys LoadItems reads: COUNT first, then all VAL texts, then all VALDEF
        /// values. Example: 2 items give 5 entries, which are COUNT "2", two VAL keys and two
        /// VALDEF keys.
        /// </summary>
        public override (string[] keys, string[] values) SaveItems()
        {
            if (!IsDynamic)
                throw new InvalidOperationException($"Cannot save items from {Name}: Non-dynamic selectors do not support saving items.");
            
            // A missing empty-key list is saved as COUNT "0" with no further keys.
            int itemcount = _items.TryGetValue(string.Empty, out var values) ? values.Count : 0;

            string[] keys = new string[1 + itemcount* 2];
            string[] vals = new string[1 + itemcount * 2];
            keys[0] = "COUNT";
            vals[0] = itemcount.ToString();

            if (itemcount == 0 || values == null)
                return (keys, vals);


            // pos carries over between the two loops, so the VALDEF keys follow directly after the
            // VAL keys.
            int pos = 1; // current write position for keys and vals.
            for(int i = 0; i < itemcount; i++)
            {
                string istr = i.GetStrIndex();
                keys[pos] = "VAL"+istr;
                vals[pos++] = values.GetText(i);
            }
            for (int i = 0; i < itemcount; i++)
            {
                string istr = i.GetStrIndex();
                keys[pos] = "VALDEF" + istr;
                // Invariant "G" matches Serialize, so values written here parse back on load.
                vals[pos++] = (values.GetData(i).ToString("G", CultureInfo.InvariantCulture)) ?? "";
            }
            return (keys, vals);
        }
    }


    /// <summary>
    /// A variable with only one possible type, a string of arbitrary length.
    /// </summary>
    /// <remarks>
    /// When serialized to a device or file, only characters representable in ASCII-7 format are guaranteed to
    /// round trip correctly. Representations in other character sets are supported but not guaranteed
    /// to work with all devices or file formats.
    /// </remarks>
    /// <param name="device">The device this variable applies to.</param>
    /// <param name="selfDestructFunction">Delegate function for <see cref="IDV2{T}.Dispose"/> method.</param>
    /// <param name="name">The names of this variable (case-insensitive).</param>
    /// <param name="description">A friendly name to be used for display purposes.</param>
    /// <param name="isStateStored">True if the value should be saved to and loaded from state files.</param>
    public class TextVariable : DV2T<string>
    {
        public TextVariable(Device device, Action<IDV2<string>>? selfDestructFunction, string name, string description,
            bool isStateStored) : base(device, selfDestructFunction, name, description, isStateStored)
        { }
        internal TextVariable(Device device, Action<IDV2<string>>? selfDestructFunction, VariableData data) : this(device, selfDestructFunction, data.Name, data.Description, data.SaveState)
        { }
        /// <summary>
        /// For string types only.
        /// Represented as string, not numbers.
        /// </summary>
        public string sValue { get => Value; set => Value = value; }
        public override string Serialize()
        {
            return Value;
        }
        /// <summary>
        /// Any string is accepted, so this never reports failure.
        /// </summary>
        public override bool Deserialize(string value)
        {
            Value = value;
            return true;
        }

        /// <summary>
        /// Empty text is valid; only null is rejected.
        /// </summary>
        public override bool Validate(string text)
        {
            // Any text for a string value.
            return text != null;
        }
    }
    /// <summary>
    /// A variable whose type is selected from a set of values with string encodings
    /// </summary>
    /// <remarks>
    /// MinValue, MaxValue, and DefaultValue are currently not required, but may be in the future.
    /// </remarks>
    /// <param name="device">The device this variable applies to.</param>
    /// <param name="selfDestructFunction">Delegate function for <see cref="IDV2{T}.Dispose"/> method.</param>
    /// <param name="name">The names of this variable (case-insensitive).</param>
    /// <param name="description">A friendly name to be used for display purposes.</param>
    /// <param name="isStateStored">True if the value should be saved to and loaded from state files.</param>
    /// <param name="isDynamic">Whether the items can be cleared and reassigned at will.</param>
    public class TextSelectorVariable : DV2TSelector<string>
    {
        public TextSelectorVariable(Device device, Action<IDV2<string>>? selfDestructFunction, string name, string description,
            bool isStateStored, bool isDynamic) : base(device, selfDestructFunction, name, description, isStateStored, isDynamic)
        { }

        /// <summary>
        /// A dynamic selector starts with one empty list under the empty key; a static one copies
        /// every profile list keyed as given.
        /// </summary>
        internal TextSelectorVariable(Device device, Action<IDV2<string>>? selfDestructFunction, SelectorVariableData<string> data) : this(device, selfDestructFunction, data.Name, data.Description, data.SaveState, data.IsDynamicSelector)
        {
            if(data.IsDynamicSelector)
            {
                _items[string.Empty] = GenericSelectorData.NewTextual([], []);
                return;
            }

            foreach (var d in data.SelectorDatas)
                _items[d.Key] = GenericSelectorData.NewTextual(d);
        }

        public override void SetItems(IEnumerable data, IEnumerable<string>? text = null)
        {
            if(!IsDynamic)
                throw new InvalidOperationException($"Cannot set {Name} items: Non-dynamic selectors cannot be updated after profile loading time.");
            try
            {
                _items[string.Empty] = GenericSelectorData.NewTextual(data, text);
            }
            catch (Exception ex)
            {
                throw new TICSProException(
                    $"Selector {Name} failed to SetItems: {ex.Message}",
                    ex, ExceptionSeverity.Unknown);
            }

            RefreshUIControls();
        }
        public override void SetItems(string[] data, string[]? text = null)
        {
            if (!IsDynamic)
                throw new InvalidOperationException($"Cannot set {Name} items: Non-dynamic selectors cannot be updated after profile loading time.");
            // Every entry is checked before anything is replaced, so a null entry leaves the
            // current list intact.
            for(int i = 0; i < data.Length; i++)
                if(data[i] == null)
                    throw new ArgumentNullException($"{nameof(data)}[{i}] may not be null.");

            try
            {
                _items[string.Empty] = text == null ? GenericSelectorData.NewTextual(data) : GenericSelectorData.NewTextual(data, text);
            }
            catch (Exception ex)
            {
                throw new TICSProException(
                    $"Selector {Name} failed to SetItems: {ex.Message}",
                    ex, ExceptionSeverity.Unknown);
            }

            RefreshUIControls();
        }
    
        public override void LoadItems(INIParser.Section section)
        {
            if (!IsDynamic)
                throw new InvalidOperationException($"Cannot load items into {Name}: Non-dynamic selectors do not support loading items.");
            int count = section.GetInteger<int>("COUNT", false, 0);
            string[] dDat = new string[count];
            string[] sDat = new string[count];
            for (int i = 0; i < count; i++)
            {
                string istr = i.GetStrIndex();
                // Both the value and the text default to an empty string when missing.
                dDat[i] = section.GetString($"VALDEF{istr}", false, string.Empty);
                sDat[i] = section.GetString($"VAL{istr}", false, string.Empty);
            }

            try
            {
                _items[string.Empty] = sDat == null ? GenericSelectorData.NewTextual(dDat) : GenericSelectorData.NewTextual(dDat, sDat);
            }
            catch (Exception ex)
            {
                throw new TICSProException(
                    section.OnError + ex.Message,
                    ex, ExceptionSeverity.Unknown);
            }

            RefreshUIControls();
        }

        /// <summary>
        /// For string types only.
        /// Represented as string, not numbers.
        /// </summary>
        public string sValue { get => Value; set => Value = value; }
        public override string Serialize()
        {
            return Value;
        }
        public override bool Deserialize(string value)
        {
            Value = value;
            return true;
        }

        public override bool Validate(string text)
        {
            // Any text for a string value.
            return text != null;
        }
    }




    /// <summary>
    /// A variable whose values is treated as a written fraction.
    /// </summary>
    /// <remarks>
    /// When serialized to a device or file, only characters representable in ASCII-7 format are guaranteed to
    /// round trip correctly. Representations in other character sets are supported but not guaranteed
    /// to work with all devices or file formats.
    /// </remarks>
    /// <param name="device">The device this variable applies to.</param>
    /// <param name="selfDestructFunction">Delegate function for <see cref="IDV2{T}.Dispose"/> method.</param>
    /// <param name="name">The names of this variable (case-insensitive).</param>
    /// <param name="description">A friendly name to be used for display purposes.</param>
    /// <param name="isStateStored">True if the value should be saved to and loaded from state files.</param>
    public class FractionVariable : DV2T<object>
    {
        public FractionVariable(Device device, Action<IDV2<object>>? selfDestructFunction, string name, string description,
            bool isStateStored) : base(device, selfDestructFunction, name, description, isStateStored)
        { }
        internal FractionVariable(Device device, Action<IDV2<object>>? selfDestructFunction, VariableData data) : this(device, selfDestructFunction, data.Name, data.Description, data.SaveState)
        { }
        /// <summary>
        /// For generic access to the fraction value.
        /// </summary>
        public object fValue { get => Value; set => Value = value; }
        /// <summary>
        /// The value is read at runtime as an object with numerator and denominator members. For
        /// example, three quarters is written as "3/4".
        /// </summary>
        public override string Serialize()
        {
            dynamic v = Value;
            return string.Format("{0}/{1}", v.numerator, v.denominator);
        }
        /// <summary>
        /// Only a TICSProException from the conversion is reported, as error 3000, and turned into
        /// false. Other exceptions propagate, and Value is unchanged on any failure.
        /// </summary>
        public override bool Deserialize(string value)
        {
            try
            {
                Value = IronPythonManager.AsFraction(this.Device, value);
                return true;
            }
            catch (TICSProException ex)
            {
                ErrorHandling.RaiseError(3000, $"{Name} - {ex.Message}", ex, false);
                return false;
            }
        }
        public override bool Validate(string text)
        {
            return IronPythonManager.IsFraction(this.Device, text);
        }
        /// <summary>
        /// Rebuilds the fraction from its current value through the device's python engine. A null
        /// value throws before any conversion is attempted.
        /// </summary>
        internal void ReplaceFraction()
        {
            if (_value == null)
                throw new NullReferenceException($"Inner value of Fraction type variable \"{Name}\" was null.");
            _value = IronPythonManager.AsFraction(this.Device, _value);
        }
    }
}
