using System.Collections.Generic;
using USBIO;

namespace USB2ANY;

/// <summary>
/// OK is one shared, reassignable instance. Setting TransactionID on it changes it for every
/// holder.
/// </summary>
internal class U2AERR : IReturnMessage
{
    public static U2AERR OK = new(ReturnStatus.OK);

    public U2AERR(ReturnStatus status, string? message = null, int transactionID = -1)
    {
        Status = status;
        Message = message;
        TransactionID = transactionID;
    }

    public ReturnStatus Status { get; private set; }
    public string? Message { get; private set; }
    public int TransactionID { get; internal set; }
}


/// <summary>
/// Wrapper class to store I2C configuration parameters.
/// </summary>
internal class I2C_Config
{
    public int ConfigID;
    public uint[] Addresses;
    public uint[] RowCounts;
    public uint TransactionBytes;
    private uint _addressBytes;
    public uint AddressBytes
    {
        get => _addressBytes;
        set
        {
            _addressBytes = value;
            // Mask of the low 8*value bits, e.g. 2 gives 0xFFFF. 0 gives 0. 8 gives 0 as well,
            // because a ulong shift by 64 is taken as a shift by 0.
            AddressMask = (1ul << (8 * (int)value)) - 1;
        }
    }
    private uint _dataBytes;
    public uint DataBytes
    {
        get => _dataBytes;
        set
        {
            _dataBytes = value;
            DataMask = (1ul << (8 * (int)value)) - 1;
        }
    }
    private uint _addressByteOffset;
    public uint AddressByteOffset
    {
        get => _addressByteOffset;
        set
        {
            _addressByteOffset = value;
            // Byte offset stored as a bit shift: 1 gives 8.
            AddressOffset = 8 * value;
        }
    }
    private uint _dataByteOffset;
    public uint DataByteOffset
    {
        get => _dataByteOffset;
        set
        {
            _dataByteOffset = value;
            DataOffset = 8 * value;
        }
    }
    public uint PageIndex;
    public uint PageBits;
    public uint PageOffset;
    public uint AddressOffset;
    public uint DataOffset;
    public ulong AddressMask;
    public ulong DataMask;
    public ulong WriteMaskAND;
    public ulong WriteMaskOR;
    public ulong ReadMaskAND;
    public ulong ReadMaskOR;
    public ushort BusAddress;
    public I2C_AddressLength BusAddressLength;
    public I2C_Speed ClockRate;
    public I2C_PullUps Pullups;
    public I2C_MultiByteMode BlockMode;

    public I2C_Config(int configID)
    {
        ConfigID = configID;
        Addresses = new uint[1];
        // The default single range covers addresses 0 up to int.MaxValue - 1.
        RowCounts = new uint[] { int.MaxValue };
        // The defaults pack 2 address bytes above 1 data byte. DataByteOffset stays 0, so
        // FormatWrite(0x1234, 0xAB) gives 0x1234AB when PageOffset is 0.
        TransactionBytes = 3;
        AddressBytes = 2;
        DataBytes = 1;
        AddressByteOffset = 1;
        BusAddress = 0b1100100;
        ClockRate = I2C_Speed.I2C_400kHz;
        Pullups = I2C_PullUps.I2C_PullUps_ON;
        BlockMode = I2C_MultiByteMode.Ascending;
    }

    /// <summary>
    /// Only ConfigID is taken from the message; everything else keeps the defaults.
    /// </summary>
    public I2C_Config(ConfigureProtocolMessage msg) : this(msg.ConfigID) { }

    /// <summary>
    /// Determines whether the provided configuration differs from the current configuration in a way
    /// that requires a configuration reset message to be sent.
    /// </summary>
    /// <param name="cfg">Configuration class to compare.</param>
    public bool MustUpdate(I2C_Config cfg)
    {
        // Only the fields sent by I2C_Configure are compared. A null config always needs an
        // update.
        return cfg == null || cfg.ClockRate != this.ClockRate || cfg.BusAddressLength != this.BusAddressLength ||
               cfg.Pullups != this.Pullups;
    }

    /// <summary>
    /// Determines whether an address falls within the currently tracked pages or not, indicating
    /// whether a page update needs to be issued.
    /// </summary>
    /// <param name="address">The address to check.</param>
    public bool ContainsAddress(uint address)
    {
        // RowCounts must be at least as long as Addresses. The uint sum wraps unchecked: a base of
        // 2 with count uint.MaxValue gives an end of 1, so no address matches.
        for (var i = 0; i < this.Addresses.Length; i++)
            if (this.Addresses[i] <= address && address < this.Addresses[i] + this.RowCounts[i])
                return true;

        return false;
    }

    /// <summary>
    /// Formats an address and data for I2C usage.
    /// </summary>
    /// <param name="address">The address to format.</param>
    /// <param name="data">The data to format.</param>
    /// <returns>The formatted address and data.</returns>
    public ulong FormatWrite(uint address, ulong data)
    {
        // The subtraction is unsigned. An address below PageOffset wraps and then keeps only its
        // low AddressMask bits.
        return ((ulong)(address - PageOffset) & AddressMask) << (int)AddressOffset | ((data & DataMask) << (int)DataOffset);
    }

    /// <summary>
    /// Formats an address for I2C usage.
    /// </summary>
    /// <param name="address">The address to format.</param>
    /// <returns>The formatted address.</returns>
    public ulong FormatAddress(uint address)
    {
        return (ulong)(address - PageOffset) & AddressMask;
    }

    /// <summary>
    /// Formats data for I2C usage.
    /// </summary>
    /// <param name="data">The data to format.</param>
    /// <returns>The formatted data.</returns>
    public ulong FormatData(ulong data)
    {
        return data & DataMask;
    }

    /// <summary>
    /// Serializes the configuration settings to a dictionary.
    /// </summary>
    /// <param name="d">Dictionary to store configuration settings in.</param>
    public void ToDict(Dictionary<string, string> d)
    {
        // Masks and bit offsets are not written; they follow from the byte fields.
        // BUS_ADDRESS_LENGTH is written as the enum name, while the other enums are written as
        // numbers.
        d["ADDRESSES"] = string.Join(", ", this.Addresses);
        d["ROWCOUNTS"] = string.Join(", ", this.RowCounts);
        d["TRANSACTION_BYTES"] = this.TransactionBytes.ToString();
        d["ADDRESS_BYTES"] = this.AddressBytes.ToString();
        d["DATA_BYTES"] = this.DataBytes.ToString();
        d["ADDRESS_BYTE_OFFSET"] = this.AddressByteOffset.ToString();
        d["DATA_BYTE_OFFSET"] = this.DataByteOffset.ToString();
        d["PAGE_INDEX"] = this.PageIndex.ToString();
        d["PAGE_BITS"] = this.PageBits.ToString();
        d["PAGE_OFFSET"] = this.PageOffset.ToString();
        d["WRITE_MASK_AND"] = $"0x{this.WriteMaskAND:X}";
        d["WRITE_MASK_OR"] = $"0x{this.WriteMaskOR:X}";
        d["READ_MASK_AND"] = $"0x{this.ReadMaskAND:X}";
        d["READ_MASK_OR"] = $"0x{this.ReadMaskOR:X}";
        d["BUS_ADDRESS"] = $"0x{this.BusAddress:X}";
        d["BUS_ADDRESS_LENGTH"] = this.BusAddressLength.ToString();
        d["CLOCK_RATE"] = ((int)this.ClockRate).ToString();
        d["PULLUPS"] = ((int)this.Pullups).ToString();
        d["MULTI_BYTE_MODE"] = ((int)this.BlockMode).ToString();
    }

    /// <summary>
    /// Creates a copy of this instance.
    /// </summary>
    /// <returns>Copy of the class.</returns>
    public I2C_Config Copy()
    {
        // The setters recompute masks from the byte counts. The explicit mask copies after them
        // make any directly assigned mask survive. The arrays are cloned so the copy shares no
        // storage.
        var i2c_Config = new I2C_Config(ConfigID);
        i2c_Config.Addresses = (uint[])this.Addresses.Clone();
        i2c_Config.RowCounts = (uint[])this.RowCounts.Clone();
        i2c_Config.TransactionBytes = this.TransactionBytes;
        i2c_Config.AddressBytes = this.AddressBytes;
        i2c_Config.DataBytes = this.DataBytes;
        i2c_Config.AddressByteOffset = this.AddressByteOffset;
        i2c_Config.DataByteOffset = this.DataByteOffset;
        i2c_Config.PageIndex = this.PageIndex;
        i2c_Config.PageBits = this.PageBits;
        i2c_Config.PageOffset = this.PageOffset;
        i2c_Config.AddressMask = this.AddressMask;
        i2c_Config.DataMask = this.DataMask;
        i2c_Config.WriteMaskAND = this.WriteMaskAND;
        i2c_Config.WriteMaskOR = this.WriteMaskOR;
        i2c_Config.ReadMaskAND = this.ReadMaskAND;
        i2c_Config.ReadMaskOR = this.ReadMaskOR;
        i2c_Config.BusAddress = this.BusAddress;
        i2c_Config.BusAddressLength = this.BusAddressLength;
        i2c_Config.ClockRate = this.ClockRate;
        i2c_Config.Pullups = this.Pullups;
        i2c_Config.BlockMode = this.BlockMode;
        return i2c_Config;
    }

    /// <summary>
    /// Determines whether one config has different addresses from another, indicating
    /// whether the selected IC + Page combination is different.
    /// </summary>
    /// <param name="cfg">Configuration to compare.</param>
    /// <returns>Whether the addresses are different.</returns>
    public bool IsPageDifferent(I2C_Config cfg)
    {
        // Only PageIndex is compared. A null cfg throws.
        return cfg.PageIndex != this.PageIndex;
    }
}
