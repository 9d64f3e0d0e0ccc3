using System.Numerics;

using pbr = global::Google.Protobuf.Reflection;

namespace Pages {
    /// <summary>
    /// This is a numeric value of type ulong that also carries its register mapping, access policy,
    /// metadata and aliases.
    /// </summary>
    public interface IMappedField : IDV2Numeric<ulong> {
        public SpanMapping RegisterMapping { get; }
        public AccessPolicy Policy { get; }
        public string Metadata { get; }
        public string[] Aliases { get; }
    }

    /// <summary>
    /// The INumber&lt;T&gt; constraint gives MinValue and MaxValue an ordering. The non-generic
    /// base lets callers work through strings without knowing T.
    /// </summary>
    public interface IDV2Numeric<T> : IDV2<T>, IDV2Numeric where T : struct, INumber<T> {
        public T MinValue { get; }
        public T MaxValue { get; }
    }
    /// <summary>
    /// This is the string-based, type-independent side of a numeric variable.
    /// </summary>
    public interface IDV2Numeric : IDV2 {
        public bool NumericValidate(string input);
        public bool NumericParse(string input, NumericParseAction action = NumericParseAction.None);
        public string NumericDisplay();

        //this is based off of the ValueExpression
        public bool CanBeACheckBox { get; }
        //this is based off of the actual Value
        public bool IsChecked { get; set; }
    }

    /// <summary>
    /// This is the non-generic selector view. SaveItems returns keys and values as two arrays, and
    /// LoadItems reads items back from an INI section.
    /// </summary>
    public interface IDV2Selector : IDV2 {
        public bool IsDynamic { get; }
        public int Index { get; set; }
        public string DisplayValue { get; set; }
        public int Count { get; }
        public int GetIndex(string key = "");
        public void SetIndex(int value, string key = "");
        public string GetText(string key = "");
        public void SetText(string value, string key = "");
        public string[] GetDisplayItems(string key = "");
        public ISelectorData2 GetSelectorData(string key = "");
        public void SetItems(System.Collections.IEnumerable data, IEnumerable<string> text);
        public (string[] keys, string[] values) SaveItems();
        public void LoadItems(INIParser.Section section);
        public bool HasKey(string key);
    }

    /// <summary>
    /// The typed overloads add item lists of T. The text array is optional.
    /// </summary>
    public interface IDV2Selector<T> : IDV2<T>, IDV2Selector {
        public void SetItems(ISelectorData2<T>      items);
        public void SetItems(T[] data, string[]? text = null);
    }

    /// <summary>
    /// Typed value access. Handlers get DVUpdateEventArgs&lt;T&gt; before and after a change.
    /// </summary>
    public interface IDV2<T> : IDV2 {
        /// <summary>
        /// Triggered before the Value property is changed.
        /// </summary>
        public event EventHandler<DVUpdateEventArgs<T>>? BeforeValueUpdate;

        /// <summary>
        /// Triggered after the Value property is changed.
        /// </summary>
        public event EventHandler<DVUpdateEventArgs<T>>? AfterValueUpdate;

        public event EventHandler<DVUpdateEventArgs<T>>? AfterValueUpdateUI;

        public T Value { get; set; }
    }

    /// <summary>
    /// Every variable is disposable and keeps its own lists of subscribers and attached UI
    /// controls.
    /// </summary>
    public interface IDV2 : IDisposable {
        /// <summary>
        /// Diagnostic ID
        /// </summary>
        public string               Name        { get; }

        /// <summary>
        /// Variable description, user readable
        /// </summary>
        public string               Description { get; }

        /// <summary>
        /// May be null.
        /// </summary>
        public Device?               Device      { get; }

        /// <summary>
        /// A list of subscribed widgets to this variable.
        /// </summary>
        public List<IDV2> Subscribers { get; }

        /// <summary>
        /// A list of UI Controls that are attached to Subscribers
        /// </summary>
        public List<ControlMessage> UIControls { get; }

        public System.Type Type { get; }

        /// <summary>
        /// This property checks if a variable needs to have its state serialized.
        /// </summary>
        public bool IsStateStored { get; }


        #region Methods
        /// <summary>
        /// Serialization in the context of PropertyGroups
        /// </summary>
        public string Serialize();
        /// <summary>
        /// Deserialization in the context of PropertyGroups
        /// </summary>
        public bool Deserialize(string val);
        /// <summary>
        /// Assess if Value is valid from input
        /// </summary>
        public bool Validate(string val);
        public string GetCtrlPath(object ctrl);
        #endregion
    }
}
