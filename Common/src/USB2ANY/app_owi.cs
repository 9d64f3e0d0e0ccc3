/*
 * Holds the settings for one OWI configuration: the register address ranges it covers, how an
 * address and data value are packed into one transaction word, and the chip-select and clock
 * settings used to carry it. FormatWrite and FormatRead build that word from the offsets and
 * masks. MustUpdate and IsPageDifferent compare against a previous configuration to tell whether
 * the bus settings or the page changed. Copy gives an independent instance, ToDict exports every
 * setting as strings, and the bit-width setters keep their masks in step.
 */
using System;
using System.Collections.Generic;
using USBIO;
namespace USB2ANY
{
    internal class OWI_Config
    {
        /// <summary>
        /// Defaults describe a 26-bit word with an 8-bit address at bit 16 and 16-bit data at bit
        /// 0; the backing fields are assigned directly, so the masks are set explicitly here rather
        /// than by the property setters.
        /// </summary>
        public OWI_Config(int configID)
        {
            ConfigID = configID;

            Addresses = new uint[1];

            // With Addresses[0] left at 0, a single row count of uint.MaxValue makes
            // ContainsAddress accept every address below uint.MaxValue.
            RowCounts = new uint[] { uint.MaxValue };
            _addressBits = 8;
            _dataBits = 16;
            TransactionBits = 26;
            AddressOffset = 16;
            AddressMask = (1 << 8) - 1;
            DataMask = (1 << 16) - 1;
            WriteMaskAND = (1 << 26) - 1;
            // By default a write forces bit 25 on and a read forces bits 25 and 24 on; the read
            // AND mask keeps only bits 16 to 25, so with DataOffset 0 the data term of a read is
            // cleared.
            ReadMaskAND = ((1 << 2) - 1) << 24 | ((1 << 8) - 1) << 16;
            WriteMaskOR = 1 << 25;
            ReadMaskOR = 1 << 25 | 1 << 24;
            CSTYPE = SPI_CSType.SPI_No_CS;
            CSPOL = SPI_CSPolarity.SPI_Active_Low;
            ClockRateHz = 8000000;
        }

        public OWI_Config(ConfigureProtocolMessage m) : this(m.ConfigID) { }

        /// <summary>
        /// Only chip-select type, chip-select polarity and clock rate are compared, since clock
        /// polarity, phase, byte size and bit order are constants here; a null previous
        /// configuration always counts as needing an update.
        /// </summary>
        public bool MustUpdate(OWI_Config cfg)
        {
            return (cfg == null) || (
                cfg.CSTYPE != this.CSTYPE ||
                cfg.CSPOL != this.CSPOL ||
                cfg.ClockRateHz != this.ClockRateHz);
        }

        /// <summary>
        /// Addresses and RowCounts are parallel: entry c covers Addresses[c] up to but not
        /// including Addresses[c] + RowCounts[c], so RowCounts must be at least as long as
        /// Addresses.
        /// </summary>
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
            // Because & binds tighter than |, the AND mask limits only the shifted data term.
            // Example with defaults: FormatWrite(0x12, 0xABCD) gives 0x120000 | 0xABCD | 0x2000000
            // = 0x212ABCD.
            return (((address - PageOffset) & AddressMask) << (int)AddressOffset)
                | ((data & DataMask) << (int)DataOffset) & WriteMaskAND
                | WriteMaskOR;
        }

        public ulong FormatRead(uint address, ulong data)
        {
            // With defaults, FormatRead(0x12, any data) gives 0x120000 | 0 | 0x3000000 =
            // 0x3120000.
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
            d["CHIP_SELECT_TYPE"] = ((int)CSTYPE).ToString();
            d["CHIP_SELECT_POLARITY"] = ((int)CSPOL).ToString();
            d["CLOCK_RATE_HZ"] = ClockRateHz.ToString();
        }

        public OWI_Config Copy()
        {
            OWI_Config c = new OWI_Config(ConfigID);
            c.Addresses = (uint[])Addresses.Clone();
            c.RowCounts = (uint[])RowCounts.Clone();
            c.TransactionBits = this.TransactionBits;
            // AddressBits and DataBits go through their setters, which recompute the masks; the
            // explicit mask copies below run afterwards and so keep the source's masks even if
            // they were set apart from the bit counts.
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
            c.CSTYPE = this.CSTYPE;
            c.CSPOL = this.CSPOL;
            c.ClockRateHz = this.ClockRateHz;
            return c;
        }

        public bool IsPageDifferent(OWI_Config cfg)
        {
            // Only PageIndex is compared; unlike MustUpdate, cfg must not be null.
            return !(cfg.PageIndex == this.PageIndex);
        }


        public int ConfigID;
        public uint[] Addresses;
        public uint[] RowCounts;

        public uint TransactionBits { get; set; }

        private uint _addressBits;
        public uint AddressBits
        {
            get { return _addressBits; }
            set
            {
                _addressBits = value;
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
        public const SPI_ClockPolarity CPOL = SPI_ClockPolarity.SPI_Inactive_State_Low;
        public const SPI_ClockPhase CPHA = SPI_ClockPhase.SPI_Capture_On_Leading_Edge;
        public const SPI_CharacterLength BYTESIZE = SPI_CharacterLength.SPI_8_Bit;
        public const SPI_BitDirection ENDIANNESS = SPI_BitDirection.SPI_MSB_First;
        public SPI_CSType CSTYPE;
        public SPI_CSPolarity CSPOL;
        public int ClockRateHz;
    }
}
