/*
 * Declares selector data contracts that translate between an item's index, text and typed data,
 * plus key flags, field view kinds, and internal register-span and validator interfaces.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace Pages {
    /// <summary>
    /// Lookups run both ways between index and text. The Try forms report a miss through their bool
    /// result, and NotNullWhen(true) tells nullable analysis that text is set only when they return
    /// true.
    /// </summary>
    public interface ISelectorData2 : IDisposable {
        public string[] Text { get; }
        public string[] Titles {
            get;
        }

        public string[] Descriptions {
            get;
        }

        public int Count {
            get;
        }
        public bool HasIndex(int index);
        public int GetIndex(string text);
        public bool TryGetIndex(string text, out int index);
        public bool HasText(string text);
        public string GetText(int index);
        public bool TryGetText(int index, [NotNullWhen(true)] out string? text);
    }

    /// <summary>
    /// Adds typed data to the text and index lookups, so each item can be reached by its index, its
    /// text or its data.
    /// </summary>
    public interface ISelectorData2<T> : ISelectorData2 {
        public T[] Data {
            get;
        }

        public int GetIndexFromData(T data);
        public bool TryGetIndexFromData(T data, out int index);
        public string GetTextFromData(T data);
        public bool TryGetTextFromData(T data, [NotNullWhen(true)] out string? text);
        public bool HasData(T data);
        public T GetData(int index);
        public T GetData(string text);
        public bool TryGetData(int index, [NotNullWhen(true)] out T? data);
        public bool TryGetData(string text, [NotNullWhen(true)] out T? data);

        public (T[] Data, string[] Text) GetItems();
    }

    /// <summary>
    /// The values are powers of two, so they can be combined; for example, Text | Data is 3.
    /// </summary>
    [Flags]
    public enum SelectorKeyDefined {
        Text = 1,
        Data = 2,
        Title = 4,
        Description = 8
    }

    public enum FieldViewEnum {
        Bit,
        List,
        Counter
    }

    internal interface IDefinesRegisterSpan {
        public uint StartAddress { get; }
        public uint StopAddress { get; }
    }

    internal interface INumericVariableDataValidator {
        public bool MinLessThanMax {
            get;
        }

        public string MinStr {
            get;
        }

        public string MaxStr {
            get;
        }
    }
    internal interface ISelectorVariableDataValidator {
        /// <summary>
        /// Section defaults to "VARIABLES" when the caller does not pass one.
        /// </summary>
        public void ValidateData(string section = "VARIABLES");
    }
}
