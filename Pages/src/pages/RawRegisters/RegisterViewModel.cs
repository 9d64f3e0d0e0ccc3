using System.ComponentModel;
using System.Windows;

namespace Pages
{
    /// <summary>
    /// View model of one register: one BitViewModel per bit, most significant first, plus one
    /// FieldViewModel for each field that touches any bit.
    /// </summary>
    public class RegisterViewModel : INotifyPropertyChanged, IDisposable
    {
        public List<BitViewModel> Bits { get; } = [];

        public List<FieldViewModel> Fields { get; } = [];

        public event EventHandler? SelectedRegisterUpdate;

        internal bool IsSelected;

        private Register? reg;
        private RegisterMap? map;

        public RegisterViewModel(RegisterMap map, Register reg)
        {
            this.map = map;
            this.reg = reg;
            // Dispose removes this handler. Until then the register keeps this view model
            // reachable.
            reg.OnDataUpdate += OnRegisterUpdate;

            // Zero-padded to AddrSizeHex digits. For example, address 0x1A with 4 digits gives
            // "0x001A".
            this.AddressText = "0x" + reg.Address.ToString("X").PadLeft(reg.AddrSizeHex, '0');

            HashSet<IMappedField> uniqueFields = [];

            // Walks from the top bit down, so Bits[0] is bit DataSize-1. For a DataSize of 8, i
            // runs 7..0.
            for (int i = (int)reg.DataSize - 1; i >= 0; i--)
            {
                bool fieldOverlapped = false;

                ulong bit = 1ul << i;

                foreach (var field in reg.HitTest(bit))
                {
                    // A field covering several bits is added once, at the highest bit it hits.
                    if (uniqueFields.Add(field))
                    {
                        int hitIndex = field.RegisterMapping.HitTest(reg.Address, bit);
                        this.Fields.Add(new FieldViewModel(field, hitIndex, reg.AddrSizeHex));
                    }

                    // Where fields overlap on a bit, the first field HitTest returns sets that
                    // bit's access policy.
                    if (!fieldOverlapped)
                    {
                        Bits.Add(new BitViewModel(reg, field.Policy, i));
                        fieldOverlapped = true; // Don't add a second one from another field.
                    }
                }

                // A bit no field covers defaults to read/write.
                if (!fieldOverlapped)
                    Bits.Add(new BitViewModel(reg, AccessPolicy.RW, i));
            }
        }


        // Odd name, eh.
        public string Name
        {
            get
            {
                // The address in decimal. For example, 0x1A gives "R26".
                return $"R{reg.Address}";
            }
        }

        public uint Address
        {
            get
            {
                return reg.Address;
            }
        }

        public string AddressText
        {
            get;
            private set;
        }

        public ulong Data
        {
            get
            {
                return reg.Data;
            }
        }

        public ulong OldData
        {
            get
            {
                return reg.OldData;
            }
        }

        public string ValueText
        { // Was a formatter, was easier to migrate to a property, made it so you just get a notification and can access the API directly to format it how you want.
            get
            {
                // For example, data 0x5 in a 12-bit register (3 hex digits) gives "0x005".
                return "0x" + (reg.Data.ToString("X")).PadLeft(reg.DataSizeHex, '0');
            }
        }

        /// <summary>
        /// Runs on whichever thread set Register.Data. PropertyChanged fires there. Only the
        /// selection notice is posted to the UI thread.
        /// </summary>
        private void OnRegisterUpdate(object? sender, EventArgs e)
        {
            OnPropertyChanged(nameof(ValueText));

            // Use the dispatcher to post to the UI thread the actual invocation to update the raw register map.
            // Added IsSelected check to avoid slowing down the overall UI and designer performance.
            if (IsSelected)
            {
                Application.Current.Dispatcher.BeginInvoke(() => SelectedRegisterUpdate?.Invoke(this, EventArgs.Empty));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private bool _disposed;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                foreach (FieldViewModel field in this.Fields)
                    field.Dispose();

                this.Fields.Clear();

                // Bits unregister from reg before reg is released below.
                foreach (BitViewModel bit in this.Bits)
                    bit.UnregisterEvents(reg);

                this.Bits.Clear();

                reg.OnDataUpdate -= OnRegisterUpdate; // Disconnect this from the event.
                reg = null;
            }

            _disposed = true;
        }
    }
}
