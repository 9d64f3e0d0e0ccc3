/*
 * Wraps a mapped field for binding on a page and picks a display type: a list for selectors, a bit
 * for one-bit fields, or a counter otherwise. The IsChecked, Index and Value setters don't write
 * immediately. Each queues thread-pool work that takes the shared UI lock, writes the field, runs
 * the device's Python update and then runs its UI update on the dispatcher. The field's
 * AfterValueUpdateUI event calls OnUpdate, which notifies only the property matching the display
 * type. Dispose detaches that handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace Pages
{
    public class FieldViewModel : INotifyPropertyChanged, IDisposable
    {
        private bool _disposed;

        public IMappedField? Field { get; private set; }

        /// <summary>
        /// These getters dereference Field, so they assume the view model has not been disposed.
        /// </summary>
        public string FieldName => Field.Name;
        // Workaround to prevent WPF from treating '_' as access keys.
        public string FieldNameFixed => Field.Name.Replace("_", "__");

        public string Title { get; private set; }
        public string Description => Field.Description;
        public string Metadata => Field.Metadata;
        public string[] Aliases => Field.Aliases;

        public FieldViewEnum DType { get; private set; }

        public string[] Values
        {
            // Yields null when the field is not a selector. The "__RAWREGISTERS__" key is passed
            // unchanged to the selector.
            get => (Field as IDV2Selector)?.GetDisplayItems("__RAWREGISTERS__")!;
        }

        public bool? IsChecked
        {
            get => Field.IsChecked;
            set
            {
                // Fire-and-forget. The getter keeps returning the old state until the field raises
                // AfterValueUpdateUI and OnUpdate refreshes the binding. A null value is written
                // as false.
                Task.Run(async () =>
                {
                    using (await StateMachine.UILock.LockAsync())
                    {
                        Field!.IsChecked = value ?? false;
                        await Field.Device!.PythonUpdate();
                        await Application.Current.Dispatcher.InvokeAsync(
                            Field.Device!.PythonUpdateUI);
                    }
                });
            }
        }

        public string Text => Field.NumericDisplay();

        public int Index
        {
            get => (Field as IDV2Selector)!.GetIndex("__RAWREGISTERS__");
            set
            {
                // An index of -1, which a list control reports when nothing is selected, writes
                // nothing.
                if (value == -1) return;
                // The cast happens on the calling thread before the work is queued.
                var sel = (Field as IDV2Selector)!;
                Task.Run(async () =>
                {
                    using (await StateMachine.UILock.LockAsync())
                    {
                        sel.SetIndex(value, "__RAWREGISTERS__");
                        await sel.Device!.PythonUpdate();
                        await Application.Current.Dispatcher.InvokeAsync(
                            sel.Device!.PythonUpdateUI);
                    }
                });
            }
        }

        public List<ControlMessage> PageReferences => Field.UIControls;

        public ulong Value
        {
            get => Field.Value;
            set
            {
                Task.Run(async () =>
                {
                    using (await StateMachine.UILock.LockAsync())
                    {
                        API.InternalAPI.WriteFieldValue(Field!, value);
                        await Field.Device!.PythonUpdate();
                        await Application.Current.Dispatcher.InvokeAsync(
                            Field.Device!.PythonUpdateUI);
                    }
                });
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Display types other than these three raise nothing, and Value is never notified here.
        /// </summary>
        internal void OnUpdate(object? source, DVUpdateEventArgs<ulong> e)
        {
            switch (DType)
            {
                case FieldViewEnum.List:
                    OnPropertyChanged(nameof(Index));
                    break;
                case FieldViewEnum.Bit:
                    OnPropertyChanged(nameof(IsChecked));
                    break;
                case FieldViewEnum.Counter:
                    OnPropertyChanged(nameof(Text));
                    break;
            };
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second call does nothing, because _disposed is set at the end of the first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                Field!.AfterValueUpdateUI -= OnUpdate;
                Field = null;
                Title = null!;
            }

            _disposed = true;
        }

        /// <summary>
        /// Whole-field view with an empty title. A total mapped width of 1 makes it a bit, and any
        /// other width makes it a counter.
        /// </summary>
        public FieldViewModel(IMappedField field)
        {
            field.AfterValueUpdateUI += OnUpdate;
            Field = field;
            if (field is IDV2Selector)
            {
                DType = FieldViewEnum.List;
            }
            else if (field.RegisterMapping.TotalWidth == 1)
            {
                DType = FieldViewEnum.Bit;
            }
            else
            {
                DType = FieldViewEnum.Counter;
            }
            Title = "";
        }

        /// <summary>
        /// Describes one span of a field mapped across registers. For example, a field "EN" with
        /// width 4, FieldOffset 0, MapOffset 8, address 18 and addressWidth 4 gets the title
        /// "EN[3:0] → R18[11:8] (0x0012[11:8])".
        /// </summary>
        public FieldViewModel(IMappedField field, int span, int addressWidth)
        {
            field.AfterValueUpdateUI += OnUpdate;
            Field = field;
            var mapping = field.RegisterMapping;

            // Counts as a single bit only when the field maps to one address and this span is 1
            // bit wide. The bit's field range is then dropped and its map position shown as "[n]".
            bool singleBit = mapping.Address.Length == 1 && mapping.Width[span] == 1;

            var fieldRange = singleBit
                ? ""
                : $"[{mapping.FieldOffset[span] + mapping.Width[span] - 1}:{mapping.FieldOffset[span]}]";
            var mapRange = singleBit
                ? $"[{mapping.MapOffset[span]}]"
                : $"[{mapping.MapOffset[span] + mapping.Width[span] - 1}:{mapping.MapOffset[span]}]";

            // Hex address padded to addressWidth; for example, 18 with width 4 gives "0012".
            var addr = mapping.Address[span].ToString("X").PadLeft(addressWidth, '0');
            Title = $"{field.Name}{fieldRange} → R{mapping.Address[span]}{mapRange} (0x{addr}{mapRange})";
            if (field is IDV2Selector)
            {
                DType = FieldViewEnum.List;
            }
            else if (singleBit)
            {
                DType = FieldViewEnum.Bit;
            }
            else
            {
                DType = FieldViewEnum.Counter;
            }
        }
    }
}
