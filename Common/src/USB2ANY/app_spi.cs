/*
 * Holds the settings for one SPI configuration: the register address ranges it covers, how an
 * address and data value are packed into a transaction word, and the clock, chip-select, byte-size
 * and bit-order settings of the bus. FormatWrite and FormatRead pack the word; MustUpdate tells
 * whether any bus setting differs from a previous configuration, and IsPageDifferent whether the
 * page did. Setting TransactionBits, AddressBits or DataBits keeps BytesPerCS and the masks in
 * step; Copy makes an independent instance and ToDict exports every setting as strings.
 */
using System;
using System.Collections.Generic;
using USBIO;
namespace USB2ANY
{
    internal class SPI_Config
    {
        /// <summary>
        /// Defaults describe a 24-bit word (3 bytes) with a 7-bit address at bit 16 and 16-bit data
        /// at bit 0; backing fields are set directly, so BytesPerCS and the masks are assigned by
        /// hand to match. CPOL and BYTESIZE are left at their enum defaults.
        /// </summary>
        public SPI_Config(int configID)
        {
            ConfigID = configID;

            Addresses = new uint[1];

            RowCounts = new uint[] { uint.MaxValue };
            _transactionBits = 24;
            _addressBits = 7;
            _dataBits = 16;
            BytesPerCS = 3;
            AddressOffset = 16;
            AddressMask = (1 << 7) - 1;
            DataMask = (1 << 16) - 1;
            WriteMaskAND = ulong.MaxValue;
            // Reads force bit 23 on; ReadMaskAND and WriteMaskOR stay 0, so a read carries no data
            // bits and a write passes the data through unmasked with no bit forced on.
            ReadMaskOR = 1 << 23;
            CPHA = SPI_ClockPhase.SPI_Capture_On_Leading_Edge;
            CSPOL = SPI_CSPolarity.SPI_Active_Low;
            CSTYPE = SPI_CSType.SPI_Every_Three;
            ENDIANNESS = SPI_BitDirection.SPI_MSB_First;
            ClockRateHz = 1000000;
        }

        public SPI_Config(ConfigureProtocolMessage m) : this(m.ConfigID) { }

        /// <summary>
        /// Every bus-level setting is compared, but address layout, masks and page fields are not;
        /// a null previous configuration counts as needing an update.
        /// </summary>
        public bool MustUpdate(SPI_Config cfg)
        {
            return (cfg == null) || (
                cfg.CSTYPE != this.CSTYPE ||
                cfg.ClockRateHz != this.ClockRateHz ||
                cfg.CPOL != this.CPOL ||
                cfg.CPHA != this.CPHA ||
                cfg.CSPOL != this.CSPOL ||
                cfg.BYTESIZE != this.BYTESIZE ||
                cfg.ENDIANNESS != this.ENDIANNESS);
        }

        public bool ContainsAddress(uint address)
        {
            for (int c = 0; c < Addresses.Length; c++)
            {
                if ((Addresses[c] <= address) && (address < Addresses[c] + RowCounts[c]))
                    return true;
            }
            return false;
        }

        public ulong FormatWrite(uint address, ulong data)
        {
            // & binds tighter than |, so the AND mask limits only the shifted data term. Example
            // with defaults: FormatWrite(0x05, 0x1234) gives 0x50000 | 0x1234 = 0x51234.
            return (((address - PageOffset) & AddressMask) << (int)AddressOffset)
                | ((data & DataMask) << (int)DataOffset) & WriteMaskAND
                | WriteMaskOR;
        }

        public ulong FormatRead(uint address, ulong data)
        {
            // With defaults, FormatRead(0x05, any data) gives 0x50000 | 0 | 0x800000 = 0x850000.
            return (((address - PageOffset) & AddressMask) << (int)AddressOffset)
                | ((data & DataMask) << (int)DataOffset) & ReadMaskAND
                | ReadMaskOR;
        }

        public void ToDict(Dictionary<string, string> d)
        {
            d["ADDRESSES"] = String.Join(", ", Addresses);
            d["ROWCOUNTS"] = String.Join(", ", RowCounts);
            d["TRANSACTION_BITS"] = TransactionBits.ToString();
            d["ADDRESS_BITS"] = AddressBits.ToString();
            d["DATA_BITS"] = DataBits.ToString();
            d["ADDRESS_OFFSET"] = AddressOffset.ToString();
            d["DATA_OFFSET"] = DataOffset.ToString();
            d["PAGE_INDEX"] = PageIndex.ToString();
            d["PAGE_BITS"] = PageBits.ToString();
            d["PAGE_OFFSET"] = PageOffset.ToString();
            d["WRITE_MASK_AND"] = $"0x{WriteMaskAND:X}";
            d["WRITE_MASK_OR"] = $"0x{WriteMaskOR:X}";
            d["READ_MASK_AND"] = $"0x{ReadMaskAND:X}";
            d["READ_MASK_OR"] = $"0x{ReadMaskOR:X}";
            d["CLOCK_POLARITY"] = ((int)CPOL).ToString();
            d["CLOCK_PHASE"] = ((int)CPHA).ToString();
            d["CHIP_SELECT_POLARITY"] = ((int)CSPOL).ToString();
            d["CHIP_SELECT_TYPE"] = ((int)CSTYPE).ToString();
            d["BYTE_SIZE"] = ((int)BYTESIZE).ToString();
            d["ENDIANNESS"] = ((int)ENDIANNESS).ToString();
            d["CLOCK_RATE_HZ"] = ClockRateHz.ToString();
        }

        public SPI_Config Copy()
        {
            SPI_Config c = new SPI_Config(ConfigID);
            c.Addresses = (uint[])Addresses.Clone();
            c.RowCounts = (uint[])RowCounts.Clone();
            // BytesPerCS is copied first and then recomputed by the TransactionBits setter, so the
            // copy's value follows from TransactionBits; likewise the masks are recomputed by the
            // bit-count setters and then overwritten by the explicit mask copies.
            c.BytesPerCS = this.BytesPerCS;
            c.TransactionBits = this.TransactionBits;
            c.AddressBits = this.AddressBits;
            c.DataBits = this.DataBits;
            c.AddressOffset = this.AddressOffset;
            c.DataOffset = this.DataOffset;
            c.PageIndex = this.PageIndex;
            c.PageBits = this.PageBits;
            c.PageOffset = this.PageOffset;
            c.AddressMask = this.AddressMask;
            c.DataMask = this.DataMask;
            c.WriteMaskAND = this.WriteMaskAND;
            c.ReadMaskAND = this.ReadMaskAND;
            c.WriteMaskOR = this.WriteMaskOR;
            c.ReadMaskOR = this.ReadMaskOR;
            c.CPOL = this.CPOL;
            c.CPHA = this.CPHA;
            c.CSPOL = this.CSPOL;
            c.CSTYPE = this.CSTYPE;
            c.BYTESIZE = this.BYTESIZE;
            c.ENDIANNESS = this.ENDIANNESS;
            c.ClockRateHz = this.ClockRateHz;
            return c;
        }

        public bool IsPageDifferent(SPI_Config cfg)
        {
            // Only PageIndex is compared; cfg must not be null.
            return !(cfg.PageIndex == this.PageIndex);
        }

        public int ConfigID;
        public uint[] Addresses;
        public uint[] RowCounts;

        private uint _transactionBits;
        public uint TransactionBits
        {
            get { return _transactionBits; }
            set
            {
                _transactionBits = value;
                // For example 24 bits gives 31 >> 3 = 3 bytes, and 26 bits gives 33 >> 3 = 4.
                BytesPerCS = (value + 7) >> 3; /* Ceiling Division of 8 bits per byte. */
            }
        }

        private uint _addressBits;
        public uint AddressBits
        {
            get { return _addressBits; }
            set
            {
                _addressBits = value;
                // Valid for 0 to 63 bits: C# takes a 64-bit shift count modulo 64, so 64 gives a
                // mask of 0.
                AddressMask = (1UL << (int)value) - 1;
            }
        }

        private uint _dataBits;
        public uint DataBits
        {
            get { return _dataBits; }
            set
            {
                _dataBits = value;
                DataMask = (1UL << (int)value) - 1;
            }
        }

        public uint BytesPerCS;
        public uint AddressOffset;
        public uint DataOffset;
        public uint PageBits;
        public uint PageOffset;
        public uint PageIndex;
        public ulong AddressMask;
        public ulong DataMask;
        public ulong WriteMaskAND;
        public ulong ReadMaskAND;
        public ulong WriteMaskOR;
        public ulong ReadMaskOR;
        public SPI_ClockPolarity CPOL;
        public SPI_ClockPhase CPHA;
        public SPI_CSPolarity CSPOL;
        public SPI_CSType CSTYPE;
        public SPI_CharacterLength BYTESIZE;
        public SPI_BitDirection ENDIANNESS;
        public int ClockRateHz;
    }
}
