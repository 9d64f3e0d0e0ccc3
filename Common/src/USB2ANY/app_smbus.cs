/*
 * Holds the settings for one SMBus configuration: the register address ranges it covers, the
 * device bus address and the flags. MustUpdate compares only the flags, so a new bus address alone
 * does not count as a change; Copy clones the address arrays and ToDict exports the settings as
 * strings.
 */
using System;
using System.Collections.Generic;
using USBIO;
namespace USB2ANY
{
    internal class SMBus_Config
    {
        public SMBus_Config(int configID)
        {
            ConfigID = configID;
            Addresses = new uint[1];
            // With Addresses[0] at 0, the single row count int.MaxValue makes ContainsAddress
            // accept addresses 0 through int.MaxValue - 1.
            RowCounts = new uint[] { int.MaxValue };
            BusAddress = 100;
            Flags = SMBus_Flags.SMBus_PEC_OFF;
        }

        public SMBus_Config(ConfigureProtocolMessage msg) : this(msg.ConfigID) { }

        public bool MustUpdate(SMBus_Config cfg)
        {
            return (cfg == null) || (
                cfg.Flags != this.Flags);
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

        public void ToDict(Dictionary<string, string> d)
        {
            d["ADDRESSES"] = String.Join(", ", Addresses);
            d["ROWCOUNTS"] = String.Join(", ", RowCounts);
            // BusAddress is written in hex, so the default 100 appears as 0x64.
            d["BUS_ADDRESS"] = $"0x{BusAddress:X}";
            d["FLAGS"] = ((int)Flags).ToString();
        }

        public SMBus_Config Copy()
        {
            SMBus_Config c = new SMBus_Config(ConfigID);
            c.Addresses = (uint[])Addresses.Clone();
            c.RowCounts = (uint[])RowCounts.Clone();
            c.BusAddress = BusAddress;
            c.Flags = this.Flags;
            return c;
        }

        public int ConfigID;
        public uint[] Addresses;
        public uint[] RowCounts;
        public ushort BusAddress;
        public SMBus_Flags Flags;
    }
}
