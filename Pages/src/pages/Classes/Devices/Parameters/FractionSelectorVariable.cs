using INIParser;
using System.Numerics;

namespace Pages
{
    /// <summary>
    /// A type of selector that stores a fraction as a pair of integers.
    /// </summary>
    public class FractionSelectorVariable : DV2TSelector<object>
    {
        /// <summary>
        /// Creates a new FractionSelectorVariable given the <see cref="Device"/> that it belongs to
        /// and other parameters to initialize the underlying IDV2.
        /// </summary>
        public FractionSelectorVariable(Device device, Action<IDV2<object>> selfDestructFunction, string name, string description, bool isStateStored, bool isDynamic)
            : base(device, selfDestructFunction, name, description, isStateStored, isDynamic)
        {
        }

        /// <summary>
        /// Creates a new FractionSelectorVariable of a <see cref="Device"/> from static profile data.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="data">The static data bundle for initializing a Fraction-type selector variable.</param>
        internal FractionSelectorVariable(Device device, Action<IDV2<object>> selfDestructFunction, SelectorVariableData<(BigInteger, BigInteger)> data)
            : this(device, selfDestructFunction, data.Name, data.Description, data.SaveState, data.IsDynamicSelector)
        {
            //This method's arguments are tuples bundled with device versions!
            //They should have been already converted down to the single Fraction type.
            if (data.IsDynamicSelector)
            {
                // A dynamic selector keeps one item list under the empty key. It starts empty and
                // accepts only values IronPythonManager.IsFraction accepts.
                _items[""] = GenericSelectorData.NewFractional(x => IronPythonManager.IsFraction(Device, x), [], []);
            }
            else
            {
                // Static selectors keep one item list per profile key, fixed after loading.
                foreach (SelectorData<(BigInteger, BigInteger)> d in data.SelectorDatas)
                {
                    _items[d.Key] = GenericSelectorData.NewFractional(d, device);
                }
            }
        }

        /// <summary>
        /// The list under the empty key is replaced as a whole. If building it fails, the old list
        /// stays, the error is wrapped, and the UI is not refreshed.
        /// </summary>
        public override void SetItems(System.Collections.IEnumerable data, IEnumerable<string>? text = null)
        {
            if (!IsDynamic)
            {
                throw new InvalidOperationException($"Cannot set {this.Name} items: Non-dynamic selectors cannot be updated after profile loading time.");
            }
            try
            {
                _items[""] = GenericSelectorData.NewFractional(x => IronPythonManager.IsFraction(Device, x), data, text);
            }
            catch (Exception ex)
            {
                throw new TICSProException($"Selector {this.Name} failed to SetItems: " + ex.Message, ex);
            }
            RefreshUIControls();
        }

        public override void SetItems(object[] data, string[]? text = null)
        {
            if (!IsDynamic)
            {
                throw new InvalidOperationException($"Cannot set {this.Name} items: Non-dynamic selectors cannot be updated after profile loading time.");
            }
            try
            {
                // The cast gives both branches of the conditional one type; a null text uses the
                // overload without labels.
                _items[""] = (ISelectorData2<object>)(text == null ? GenericSelectorData.NewFractional(x => IronPythonManager.IsFraction(Device, x), data) : GenericSelectorData.NewFractional(x => IronPythonManager.IsFraction(Device, x), data, text));
            }
            catch (Exception ex)
            {
                throw new TICSProException($"Selector {this.Name} failed to SetItems: " + ex.Message, ex);
            }
            RefreshUIControls();
        }

        /// <summary>
        /// Reads COUNT, then VALDEFnn values and VALnn labels, with nn from GetStrIndex. A missing
        /// VALnn label becomes "". A COUNT of 0 yields an empty list. This mirrors SaveItems.
        /// </summary>
        public override void LoadItems(INIParser.Section section)
        {
            if (!IsDynamic)
            {
                throw new InvalidOperationException($"Cannot load items into {this.Name}: Non-dynamic selectors do not support loading items.");
            }
            int length = section.GetInteger<int>("COUNT");
            object[] data = new object[length];
            string[] text = new string[length];
            for (int i = 0; i < length; i++)
            {
                string indexText = INIUtilities.GetStrIndex(i);
                // Runs before the try, so a bad VALDEF value throws without section.OnError
                // prefixed.
                data[i] = IronPythonManager.AsFraction(Device, section.GetFraction("VALDEF" + indexText));
                text[i] = section.GetString("VAL" + indexText, false, "");
            }
            try
            {
                _items[""] = GenericSelectorData.NewFractional(x => IronPythonManager.IsFraction(Device, x), data, text);
            }
            catch (Exception ex)
            {
                throw new TICSProException(section.OnError + ex.Message, ex);
            }
            RefreshUIControls();
        }

        /// <inheritdoc cref="_value"/>
        public object fValue
        {
            get { return Value; }
            set { Value = value; }
        }

        /// <summary>
        /// Returns the value of this selector in "numerator/denominator" format.
        /// </summary>
        /// <returns></returns>
        public override string Serialize()
        {
            // Resolved at run time: Value must expose numerator and denominator. Example: 3 and 4
            // give "3/4".
            dynamic frac = Value;
            object num = frac.numerator;
            object den = frac.denominator;
            return $"{num}/{den}";
        }

        /// <summary>
        /// Sets the value of this selector to a new Fraction made from the given string.
        /// </summary>
        /// <param name="value">The string to deserialize.</param>
        /// <returns>True if the string could be converted into a Fraction.</returns>
        public override bool Deserialize(string value)
        {
            try
            {
                // Only TICSProException is caught. Code 3000 is a Warning, so a bad string is
                // logged without a popup and returns false.
                Value = IronPythonManager.AsFraction(Device, value);
                return true;
            }
            catch (TICSProException ex)
            {
                ErrorHandling.RaiseError(3000, this.Name + " - " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// A Validate method for Fractions checks if the given string text is convertible into a valid fraction (x/y).
        /// </summary>
        /// <param name="text">The string to check for "convertability".</param>
        /// <returns>True if the string text is convertible into a valid fraction (x/y).</returns>
        public override bool Validate(string text) => IronPythonManager.IsFraction(Device, text);

        /// <summary>
        /// Converts the tuple representation of a variable into Fraction class objects.
        /// </summary>
        internal void ReplaceFraction()
        {
            // Converts the value, then every item element, writing back into the array each item's
            // Data returns.
            if (_value == null)
            {
                throw new NullReferenceException($@"Inner value of Fraction type variable ""{Name}"" was null.");
            }
            _value = IronPythonManager.AsFraction(Device, _value);
            foreach (var item in _items.Values)
            {
                Object[] data = item.Data;
                for (int ii = 0; ii < data.Length; ii++)
                {
                    data[ii] = IronPythonManager.AsFraction(Device, data[ii]);
                }
            }
        }

        /// <summary>
        /// Gets the INI keys and their values, from this selector, for saving in a Section.
        /// </summary>
        public override (string[] keys, string[] values) SaveItems()
        {
            // Layout: COUNT, then all VALnn labels, then all VALDEFnn values. Example: 2 items
            // give 5 entries, COUNT=2, VAL labels 0 and 1, VALDEF values 0 and 1.
            if (!IsDynamic)
            {
                throw new InvalidOperationException($"Cannot save items from {this.Name}: Non-dynamic selectors do not support saving items.");
            }
            int count;
            ISelectorData2<object>? items;
            if (!_items.TryGetValue("", out items))
            {
                count = 0;
            }
            else
            {
                count = items.Count;
            }
            string[] keys = new string[count * 2 + 1];
            string[] values = new string[count * 2 + 1];
            keys[0] = "COUNT";
            values[0] = count.ToString();
            // With no list yet only COUNT=0 is saved.
            if (count == 0 || items == null)
            {
                return (keys, values);
            }
            int next = 1;
            for (int i = 0; i < count; i++)
            {
                string indexText = INIUtilities.GetStrIndex(i);
                keys[next] = "VAL" + indexText;
                values[next++] = items.GetText(i);
            }
            for (int i = 0; i < count; i++)
            {
                string indexText = INIUtilities.GetStrIndex(i);
                keys[next] = "VALDEF" + indexText;
                dynamic data = items.GetData(i);
                values[next++] = $"{data.numerator}/{data.denominator}";
            }
            return (keys, values);
        }
    }
}
