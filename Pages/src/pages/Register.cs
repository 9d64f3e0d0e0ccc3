namespace Pages
{
	public class Register : IDisposable
	{
		private ulong _data = 0, _oldData = 0; // The register's current written state
		private readonly Dictionary<IMappedField, ulong[]> LinkedFields; // All fields linked to this register
		private readonly Queue<ulong> _xors; // Any XORs that have been modified but not yet validated

		public Register(uint address, int addressSize, uint dataSize) {
			Address = address;
			// Rounds a bit width up to whole hex digits: 7 bits give 2, 8 give 2, 9 give 3.
			AddrSizeHex = (addressSize + 3) >> 2;
			AddressSize = addressSize;
			AddrHex = "0x" + $"{address:X}".PadLeft((addressSize + 3) >> 2, '0');

			DataSize = dataSize;
			DataSizeHex = ((int) dataSize + 3) >> 2;
			
			// 64 is handled separately because a ulong shift by 64 wraps to a shift by 0. That
			// would make the mask 0 instead of all ones.
			Mask = (dataSize == 64 ? 0xFFFFFFFF_FFFFFFFF : (1ul << (int) dataSize) - 1);

			LinkedFields = [];
			_xors = [];
		}

		public uint Address { get; init; }
		public int AddrSizeHex { get; init; } // Indicates the number of hex characters represented by the size.
		public int AddressSize { get; init; } // The width (size) of the address
		public string AddrHex { get; init; } // A hex string representing the address

		public uint DataSize { get; init; } // The width of the register data
		public int DataSizeHex { get; init; } // Indicates the number of hex characters represented by the size.

		public ulong Mask { get; init; } // The bit mask of the register
		public ulong Data { // The current value of the register
			get => _data;
			set {
				// Values are cut to the register width. The event fires only when the masked value
				// actually changes.
				ulong odat = value & Mask;
				if (odat != _data) {
					_data = odat;
					OnDataUpdate?.Invoke(this, EventArgs.Empty);
				}
			}
		}
		public string DataHex => "0x" + $"{_data:X}".PadLeft(DataSizeHex, '0'); // The value of the register as hex string
		public ulong OldData {
			get => _oldData;
			set {
				ulong odat = value & Mask;
				if (odat != _oldData) {
					_oldData = odat;
					OnOldDataUpdate?.Invoke(this, EventArgs.Empty);
				}
			}
		}
		public ulong XOR {
			// Reading XOR has a side effect. It takes the oldest queued XOR first and falls back
			// to OldData ^ Data only when the queue is empty, so two reads can differ.
			get => (_xors.TryDequeue(out ulong xor) ? xor : (_oldData ^ _data)); // The difference between data and old data
			set => _xors.Enqueue(value);
		}
		public void ClearXORs() => _xors.Clear();
		public string XORHex => $"{XOR:X}".PadLeft(DataSizeHex, '0');
		public string AsExportString => $"R{Address}\t0x" + $"{Data:X}".PadLeft(DataSizeHex, '0');

		public event EventHandler? OnDataUpdate;
		public event EventHandler? OnOldDataUpdate;

		public string GetIOString(ulong data, bool write) { // Used to format an I/O event on this register
			// A write logs the queued or computed XOR. A read logs how the device value differs
			// from the cached Data.
			var xor = "0x" + (write ? XORHex : $"{data ^ Data:X}".PadLeft(DataSizeHex, '0'));

			var data_i = "0x" + $"{data:X}".PadLeft(DataSizeHex, '0');

			var str = $"R{Address} ({AddrHex}) as {data_i}. XOR = {xor}.";
			// Set after the string is built, so the next fallback XOR compares against this I/O
			// value.
			OldData = data;
			return str;
		}

		public bool AddLinkedField(IMappedField field) { // Adds a new relationship between this field
			if (LinkedFields.ContainsKey(field))
				return false;
			// Keeps one mask per mapping span at this address, since a field can hit the same
			// register in several spans.
			var masks = new List<ulong>();
			var span = field.RegisterMapping;
			for (int i = 0; i < span.Address.Length; i++)
				if (span.Address[i] == Address)
					masks.Add(span.MapMask[i]);

			LinkedFields.Add(field, masks.ToArray());
			return true;
		}

		public IEnumerable<IMappedField> GetAffectedFields(IMappedField? skip = null) {
			return LinkedFields
				.Where(kvp => kvp.Key != skip)
				.Select(kvp => kvp.Key);
		}

		/// <summary>
		/// Returns the fields with any mask sharing a set bit with xor, leaving out those in skips.
		/// </summary>
		public IEnumerable<IMappedField> HitTest(ulong xor, ICollection<IMappedField> skips) {
			return LinkedFields
				.Where(kvp => !skips.Contains(kvp.Key)
					&& kvp.Value.Any(x => (x & xor) != 0))
				.Select(kvp => kvp.Key);
		}

		public IEnumerable<IMappedField> HitTest(ulong xor) {
			return LinkedFields
				.Where(kvp => kvp.Value.Any(x => (x & xor) != 0))
				.Select(kvp => kvp.Key);
		}

		#region IDisposable Implementation

		private bool _disposed;

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) {
			if (_disposed)
				return;

			if (disposing) {
				OnDataUpdate = null;
				OnOldDataUpdate = null;
				ClearXORs();
			}
			_disposed = true;
		}

		#endregion
	}
}
