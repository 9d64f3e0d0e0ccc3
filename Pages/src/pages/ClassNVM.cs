using System.Collections.Generic;
using System.Linq;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Pages
{
    /// <summary>
    /// Models device non-volatile memory.<para/>
    /// Provides address-based data access as well as field (named group of bits) access facility.<para/>
    /// Fields are mapped into memory pages, which are virtual subdivisions of the NVM that can be reused in different
    /// chip subsystems. This allows fields of preexisting device fields and numeric variables (such as fuses) to be written to and
    /// read back as required by writing specialized custom code encapsulating the mapping
    /// of the field into the page.<para/>
    /// This has to be coded as follows:
    /// 1) Call the CreatePages method to create the pages of interest.
    /// 2) Call the CreateNVMFields method to create field mappings into one or more pages.
    /// 3) Call the SetFieldValue/GetFieldValue methods to set and get individual field values.
    /// 4) Call the CopyRegistersToPage/CopyPageToRegisters methods to copy all fields. 
    /// This facilitates updating the device and variables fields and updating the NVM image as required.
    /// </summary>
    public class NVM
    {
        /// <summary>
        /// Owner device. Field and variable names are looked up in its Fields and Variables, and
        /// its Name appears in error messages.
        /// </summary>
        private readonly Device ParentDevice;

        /// <summary>
        /// Row value per address. There is one entry for every address from the lowest start to the
        /// highest stop, including addresses between partitions.
        /// </summary>
        private readonly Dictionary<uint, ulong> NVMData = new();
        private readonly Dictionary<string, uint> PageFlagLookupByPageName = new();
        /// <summary>
        /// Page flag, then address, then the OR of the bits that fields mapped into that page
        /// occupy at that address.
        /// </summary>
        private readonly Dictionary<uint, Dictionary<uint, ulong>> PageMasks = new();

        /// <summary>
        /// Parallel arrays, one entry per partition, sorted by start address.
        /// </summary>
        private readonly uint[] StartAddress;
        private readonly uint[] EndAddress;
        private readonly ulong[] DataMask;

        public int AddressBits {get;init;}
        public int AddressHexChars {get;init;}
        public int DataBits {get;init;}
        public int DataHexChars {get;init;}
        public ulong RowCount {get;init;}

        /// <summary>
        /// Maps NVM pages (enum type values) -> {<fieldName> : SpanMapping}
        /// </summary>
        public Dictionary<uint, Dictionary<string, SpanMapping>> NVMFieldsLookupByPageFlag {get;init;} = new();

        public uint[] PageFlags {get; private set;}
        public string[] Pages {get; private set;}

        /// <summary>
        /// Constructs NVM from a list of start and stop addresses. Initializes data to 0.
        /// </summary>
        /// <param name="dataSizes">Sizes of NVM data (in bits).</param>
        /// <exception cref="NullReferenceException"></exception>
        public NVM(Device device, uint[] addresses, ulong[] rowCounts, uint[] stops, uint[] dataSizes, string[] pageNames,
                   uint[] pageVals)
        {
            ParentDevice = device;
            NVMSpan[] AddressPartitions;

            // stops takes precedence over rowCounts. Each array is indexed in parallel with
            // addresses and dataSizes. If both are null, a NullReferenceException is thrown.
            if(stops is not null)
            {
                AddressPartitions = 
                    addresses.Select((_, i) => new NVMSpan(){Start = addresses[i], Stop = stops[i], Size = dataSizes[i]})
                    .OrderBy((x) => x.Start).ToArray();
            }
            else if(rowCounts is not null)
            {
                AddressPartitions = 
                addresses.Select((_, i) => 
                new NVMSpan(){Start = addresses[i], Stop = (uint)(addresses[i] + (rowCounts[i]-1)), Size = dataSizes[i]})
                .OrderBy((x) => x.Start).ToArray();
            }
            else throw new NullReferenceException("UNREACHABLE");

            StartAddress = AddressPartitions.Select(x => x.Start).ToArray();
            EndAddress = AddressPartitions.Select(x => x.Stop).ToArray();

            DataMask = new ulong[AddressPartitions.Length];
            for (int i = 0; i < AddressPartitions.Length; i++)
            {
                // Full-width mask per partition, for example size 8 gives 0xFF. Sizes of 64 and
                // above take MaxValue because 1UL << 64 would wrap to 1UL << 0.
                DataMask[i] = AddressPartitions[i].Size >= 64 ? ulong.MaxValue : (1UL << (int)AddressPartitions[i].Size) - 1UL;
            }

            // RowCount counts only rows inside partitions. For example, 0x00–0x0F and 0x20–0x23
            // give 16 + 4 = 20.
            foreach (var region in AddressPartitions.Select(x => x.Stop - x.Start + 1))
            {
                RowCount += region;
            }

            // Gap addresses get entries too, so NVMData.Count can exceed RowCount. CreatePages
            // copies these keys, so this must run first.
            for (uint i = AddressPartitions[0].Start; i <= AddressPartitions[AddressPartitions.Length - 1].Stop; i++)
            {
                NVMData.Add(i, 0);
            }

            ulong maxAddress = EndAddress[EndAddress.Length - 1];
            int n;
            // Smallest n ≥ 1 with maxAddress < 2^n. For example, max 0x13 (19) gives n = 5, and (5
            // + 3) >> 2 = 2 hex characters. A max of 0 gives n = 1.
            for (n = 1; (maxAddress & ~((1UL << n) - 1)) != 0; n++);
            AddressBits = n;
            AddressHexChars = (n + 3) >> 2;

            // DataBits is the widest partition, not the width of any single address.
            uint maxDataSize = 0;
            for (int i = 0; i < dataSizes.Length; i++)
            {
                maxDataSize = dataSizes[i] > maxDataSize ? dataSizes[i] : maxDataSize;
            }
            DataBits = (int)maxDataSize;
            DataHexChars = ((int)maxDataSize + 3) >> 2;

            // Must follow the NVMData fill, because every page mask needs a zero entry for every
            // address.
            CreatePages(pageNames, pageVals);
        }

        /// <summary>
        /// Creates pages on this NVM with the given names and associated (enum) page values.<para/>
        /// CAUTION: if this function is used AFTER mapping fields into NVM pages, the mapping to pages made so far will be reset!<para/>
        /// This function resets the Pages and PageFlags arrays to reflect the new page definitions. 
        /// </summary>
        [MemberNotNull("Pages","PageFlags")]
        public void CreatePages(string[] pageNames, uint[] pageVals)
        {
            // pageNames and pageVals are parallel. Redefining a page value drops its fields and
            // resets its mask. Pages and PageFlags are replaced wholesale, while lookups for
            // values missing from the new arrays are kept.
            int n = pageNames.Length;
            
            for(int i = 0; i < n; i++)
            {
                var pageval = pageVals[i];
                PageFlagLookupByPageName[pageNames[i]] = pageval;
                NVMFieldsLookupByPageFlag[pageval] = new();
                // Every address starts with mask 0, and CreateNVMFields ORs bits in.
                var pagemask = new Dictionary<uint, ulong>(NVMData.Count);
                foreach(var address in NVMData.Keys)
                {
                    pagemask[address] = 0UL;
                }
                PageMasks[pageval] = pagemask;
            }
            Pages = pageNames;
            PageFlags = pageVals;
        }

        /// <summary>
        /// Defines the mapping of the NVM fields into memory pages. Each page is part of this single NVM memory. Regions of the
        /// same memory are reused to store different fields so based on what the user wants to store, some fields are mapped
        /// into Page A and some into Page B, even if both pages are actually different parts of the same memory.<para/>
        /// Address, map offset, field offset, width, and page are arrays that list the coordinates of the parts of the field 
        /// in memory.<para/>
        /// For example, if Page A maps a field "x" and Page B maps a different field, "y", then it's possible to write
        /// code to check if Page A is the active register page. If so, then call "SetFieldValue("x", <value>) whereas if
        /// Page B is the active register page, call "SetFieldValue("y", <value>). In this way, code can be written which is
        /// independent from the register page being active.
        /// </summary>
        public void CreateNVMFields(string[] fieldName, uint[][] address, uint[][] mapOffset, uint[][] fieldOffset, 
                                    uint[][] width, uint[][] page)
        {
            // The outer arrays are indexed by field, and the inner arrays are parallel per field
            // part. page[i] must be non-empty. Inner arrays may be reordered in place, which the
            // caller will see.
            for (int i = 0; i < fieldName.Length; i++)
            {
                int n = page[i].Length;

                if(n > 1)
                {
                    // Sorting happens only when parts span several pages. Single-page fields keep
                    // the caller's part order.
                    var MultiplePages = page[i].Any((x) => x != page[i][0]);
                    if(MultiplePages)
                    {
                        var sortkey = new ulong[n];
                        for(int k = 0; k < n; k++)
                        {
                            // Packs page above bit 39, address into bits 7–38 and mapOffset into
                            // bits 0–6, so mapOffset must stay below 128. For example, page 2,
                            // address 0x10, mapOffset 3 gives 0x10000000803.
                            sortkey[k] = ((ulong)page[i][k] << 39) | ((ulong)address[i][k] << 7) | mapOffset[i][k];
                        }
                        // Sorting of address, mapOffset, fieldOffset and width arrays is performed on the basis of page, address,
                        // and mapOffset variables in this order
                        Array.Sort(sortkey.ToArray(), address[i]);
                        // Array.Sort(keys, items) reorders the keys as well. Each companion array
                        // therefore sorts against a fresh copy, and page sorts last against the
                        // original keys.
                        Array.Sort(sortkey.ToArray(), mapOffset[i]);
                        Array.Sort(sortkey.ToArray(), fieldOffset[i]);
                        Array.Sort(sortkey.ToArray(), width[i]);
                        Array.Sort(sortkey, page[i]);
                    }
                }
                
                // p0 marks where the current page's run of parts starts. A run ends when the page
                // changes or the parts run out.
                UInt32 page_prev = page[i][0];
                uint p0 = 0;
                int j = 1;

                Span<uint> addr = address[i].AsSpan();
                Span<uint> mapoffset = mapOffset[i].AsSpan();
                Span<uint> fieldoffset = fieldOffset[i].AsSpan();
                Span<uint> width_ = width[i].AsSpan();

                // Split the field into pages
                do
                {
                    // When j == n the condition short-circuits, so page[i][j] is never read past
                    // the end. With one part, the loop runs once and maps the whole field to
                    // page[i][0].
                    bool lastskip = j == n;
                    if(lastskip || page_prev != page[i][j])
                    {
                        // Mapping a name again on the same page replaces its SpanMapping, but bits
                        // it already set in PageMasks stay set.
                        NVMFieldsLookupByPageFlag[page_prev][fieldName[i]] = 
                            new SpanMapping(addr[(int)p0 .. j] , mapoffset[(int)p0 .. j],
                                            fieldoffset[(int)p0 .. j], width_[(int)p0 .. j]);
                        
                        var SpanMapping = NVMFieldsLookupByPageFlag[page_prev][fieldName[i]];
                        for (int span = 0; span < (j - p0); span++) // mask over each address
                        {
                            // Each part's address must already be a key in the page mask, meaning
                            // it lies within NVMData's range. Otherwise the compound assignment
                            // throws.
                            PageMasks[page_prev][SpanMapping.Address[span]] |= SpanMapping.MapMask[span];
                        }
                        
                        if (!lastskip) // switch to the next page
                        {
                            page_prev = page[i][j];
                            p0 = (uint)j;       
                        }
                    }
                    j++;
                }while(j <= n);
            }
        }

        /// <summary>
        /// Linear search over partitions. Returns -1 for addresses outside every partition,
        /// including gap addresses that NVMData still holds.
        /// </summary>
        protected int IndexOf(uint address)
        {
            for (int i = 0; i < StartAddress.Length; i++)
            {
                if (StartAddress[i] <= address && address <= EndAddress[i]) return i;
            }
            return -1;
        }
        /// <summary>
        /// Used only in error messages, after the flag was already found in
        /// NVMFieldsLookupByPageFlag.
        /// </summary>
        protected string GetEnumValue(uint pageFlag)
        {
            for(int i = 0; i < PageFlags.Length; i++)
            {
                if(pageFlag == PageFlags[i]) return Pages[i];
            }
            throw new UnreachableException(
                "Unreachable: page not found (should have been validated by prior call)"
            );
        }

        /// <summary>
        /// Collects each part's masked bits and shifts them from their place in the row to their
        /// place in the field. For example, MapMask 0xF0, MapOffset 4, FieldOffset 0 and row 0xA5
        /// give 0xA.
        /// </summary>
        private ulong GetFieldValue(SpanMapping sm)
        {
            ulong val = 0;
            for (int i = 0; i < sm.Address.Length; i++)
            {
                uint currentaddress = sm.Address[i];
                // Offsets are uint, so the shift distance is always computed as the larger minus
                // the smaller and applied in the matching direction.
                if (sm.FieldOffset[i] > sm.MapOffset[i])
                {
                    val |= ((NVMData[currentaddress] & sm.MapMask[i])) << (int)(sm.FieldOffset[i] - sm.MapOffset[i]);
                }
                else
                {
                    val |= ((NVMData[currentaddress] & sm.MapMask[i])) >> (int)(sm.MapOffset[i] - sm.FieldOffset[i]);
                }
            }
            return val;
        }

        /// <summary>
        /// Reads out an NVM field from the specified page.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public ulong GetFieldValue(string fieldName, uint pageFlag)
        {
            // Zero passes this test but must still exist as a page. For example, 6 & 5 = 4 is
            // rejected, while 4 & 3 = 0 is accepted.
            if (pageFlag != 0 && (pageFlag & (pageFlag - 1)) != 0)
                throw new ArgumentException($"{nameof(pageFlag)} must be a power of 2 (got {pageFlag}).");

            if (!NVMFieldsLookupByPageFlag.TryGetValue(pageFlag, out var pagemapping))
                throw new ArgumentException($"{nameof(pageFlag)} ({pageFlag}) does not map to any of the NVM pages of device \"{ParentDevice.Name}\".");

            if (!pagemapping.TryGetValue(fieldName, out var SpanMapping))
                throw new ArgumentException($"{nameof(fieldName)} \"{fieldName}\" not found on NVM page \"{GetEnumValue(pageFlag)}\" (page flag = {pageFlag}) of device \"{ParentDevice.Name}\".");

            return GetFieldValue(SpanMapping);
        }

        /// <summary>
        /// Reads out an NVM field from the specified page name (not flag).
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public ulong GetFieldValue(string fieldName, string pageName)
        {
            if (!PageFlagLookupByPageName.TryGetValue(pageName, out var pageFlag))
                throw new ArgumentException($"{nameof(pageName)} \"{pageName}\" is not a recognized NVM page name of device \"{ParentDevice.Name}\".");

            // Indexing directly is safe here, because CreatePages fills both lookups for every
            // name.
            if (!NVMFieldsLookupByPageFlag[pageFlag].TryGetValue(fieldName, out var SpanMapping))
                throw new ArgumentException($"{nameof(fieldName)} \"{fieldName}\" not found on NVM page \"{pageName}\" (page flag = {pageFlag}) of device \"{ParentDevice.Name}\".");

            return GetFieldValue(SpanMapping);
        }

        /// <summary>
        /// Gets the value of an NVM field of a given instance of IDV2.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public ulong GetFieldValue(IDV2Numeric<ulong> field, uint pageFlag)
        {
            if (pageFlag != 0 && (pageFlag & (pageFlag - 1)) != 0)
                throw new ArgumentException($"{nameof(pageFlag)} must be a power of 2 (got {pageFlag}).");

            if (!NVMFieldsLookupByPageFlag.TryGetValue(pageFlag, out var pagemapping))
                throw new ArgumentException($"{nameof(pageFlag)} ({pageFlag}) does not map to any of the NVM pages of device \"{ParentDevice.Name}\".");

            if (!pagemapping.TryGetValue(field.Name, out var SpanMapping))
                throw new ArgumentException($"{nameof(field)} \"{field.Name}\" not found on NVM page \"{GetEnumValue(pageFlag)}\" (page flag = {pageFlag}) of device \"{ParentDevice.Name}\".");
            
            return GetFieldValue(SpanMapping);
        }

        public ulong GetFieldValue(IDV2Numeric<ulong> field, string pageName)
        {
            if (!PageFlagLookupByPageName.TryGetValue(pageName, out var pageFlag))
                throw new ArgumentException($"{nameof(pageName)} \"{pageName}\" is not a recognized NVM page name of device \"{ParentDevice.Name}\".");
            
            if (!NVMFieldsLookupByPageFlag[pageFlag].TryGetValue(field.Name, out var SpanMapping))
                throw new ArgumentException($"{nameof(field)} \"{field.Name}\" not found on NVM page \"{pageName}\" (page flag = {pageFlag}) of device \"{ParentDevice.Name}\".");
            
            return GetFieldValue(SpanMapping);
        }

        /// <summary>
        /// Read-modify-write per part: bits outside MapMask are kept, and value bits that do not
        /// land in the part's window are discarded. For example, MapMask 0xF0, offsets 4 and 0,
        /// value 0xB and row 0x15 give 0xB5. DataMask is not applied here.
        /// </summary>
        private void SetFieldValue(SpanMapping sm, ulong value)
        {
            for (int i = 0; i < sm.Address.Length; i++)
            {
                var oldval = NVMData[sm.Address[i]] & ~sm.MapMask[i];
                // With equal offsets, either branch shifts by zero.
                if (sm.FieldOffset[i] >= sm.MapOffset[i])
                {
                    NVMData[sm.Address[i]] = oldval | (
                        ((value >> ((int)(sm.FieldOffset[i] - sm.MapOffset[i])))) & sm.MapMask[i]
                    );
                }
                else
                {
                    NVMData[sm.Address[i]] = oldval | (
                        ((value << ((int)(sm.MapOffset[i] - sm.FieldOffset[i])))) & sm.MapMask[i]
                    );
                }
            }
        }
        
        /// <summary>
        /// Sets an NVM field in the specified page to the specified value.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public void SetFieldValue(string fieldName, ulong value, uint pageFlag)
        {
            if (!NVMFieldsLookupByPageFlag.TryGetValue(pageFlag, out var pagemapping))
                throw new ArgumentException($"{nameof(pageFlag)} ({pageFlag}) does not map to any of the NVM pages of device \"{ParentDevice.Name}\".");

            if (!pagemapping.TryGetValue(fieldName, out var SpanMapping))
                throw new ArgumentException($"{nameof(fieldName)} \"{fieldName}\" not found on NVM page \"{GetEnumValue(pageFlag)}\" (page flag = {pageFlag}) of device \"{ParentDevice.Name}\".");

            SetFieldValue(SpanMapping, value);
        }

        /// <summary>
        /// Sets an NVM field in the specified page to the specified value.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public void SetFieldValue(string fieldName, ulong value, string pageName)
        {
            if (!PageFlagLookupByPageName.TryGetValue(pageName, out var pageFlag))
                throw new ArgumentException($"{nameof(pageName)} \"{pageName}\" is not a recognized NVM page name of device \"{ParentDevice.Name}\".");
            if (!NVMFieldsLookupByPageFlag[pageFlag].TryGetValue(fieldName, out var SpanMapping))
                throw new ArgumentException($"{nameof(fieldName)} \"{fieldName}\" not found on NVM page \"{pageName}\" (page flag = {pageFlag}) of device \"{ParentDevice.Name}\".");

            SetFieldValue(SpanMapping, value);
        }

        /// <summary>
        /// Sets an NVM field in the specified page to the device field value.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public void SetFieldValue(string fieldName, uint pageFlag)
        {
            if (!NVMFieldsLookupByPageFlag.TryGetValue(pageFlag, out var pagemapping))
                throw new ArgumentException($"{nameof(pageFlag)} ({pageFlag}) does not map to any of the NVM pages of device \"{ParentDevice.Name}\".");
            if (!pagemapping.TryGetValue(fieldName, out var SpanMapping))
                throw new ArgumentException($"{nameof(fieldName)} \"{fieldName}\" not found on NVM page \"{GetEnumValue(pageFlag)}\" (page flag = {pageFlag}) of device \"{ParentDevice.Name}\".");

            // A register field wins over a variable of the same name. A variable is used only if
            // it is an IDV2Numeric<ulong>.
            if(ParentDevice.Fields.TryGetValue(fieldName, out var field))
            {
                SetFieldValue(SpanMapping, field.Value);
                return;
            }
            if(ParentDevice.Variables.TryGetValue(fieldName, out var var))
            {
                if(var is IDV2Numeric<ulong> value)
                {
                    SetFieldValue(SpanMapping, value.Value);
                    return;
                }
            }
            throw new ArgumentException($"{nameof(fieldName)} \"{fieldName}\" is not a register field or ulong-valued numeric variable of device \"{ParentDevice.Name}\" - a value argument must be provided.");
        }

        /// <summary>
        /// Sets an NVM field in the specified page to the device field value.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public void SetFieldValue(string fieldName, string pageName)
        {
            if (!PageFlagLookupByPageName.TryGetValue(pageName, out var pageFlag))
                throw new ArgumentException($"{nameof(pageName)} \"{pageName}\" is not a recognized NVM page name of device \"{ParentDevice.Name}\".");
            if (!NVMFieldsLookupByPageFlag[pageFlag].TryGetValue(fieldName, out var SpanMapping))
                throw new ArgumentException($"{nameof(fieldName)} \"{fieldName}\" not found on NVM page \"{pageName}\" (page flag = {pageFlag}) of device \"{ParentDevice.Name}\".");

            if(ParentDevice.Fields.TryGetValue(fieldName, out var field))
            {
                SetFieldValue(SpanMapping, field.Value);
                return;
            }
            if(ParentDevice.Variables.TryGetValue(fieldName, out var var))
            {
                if(var is IDV2Numeric<ulong> value)
                {
                    SetFieldValue(SpanMapping, value.Value);
                    return;
                }
            }
            throw new ArgumentException($"{nameof(fieldName)} \"{fieldName}\" is not a register field or ulong-valued numeric variable of device \"{ParentDevice.Name}\" - a value argument must be provided.");
        }

        /// <summary>
        /// Sets an NVM field to the value of of the field instance provided as the first argument.<para/>
        /// This overload is preferred because it has some type checking in it (IDV2<ulong> and not simply ulong).
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public void SetFieldValue(IDV2Numeric<ulong> field, uint pageFlag)
        {
            if (!NVMFieldsLookupByPageFlag.TryGetValue(pageFlag, out var pagemapping))
                throw new ArgumentException($"{nameof(pageFlag)} ({pageFlag}) does not map to any of the NVM pages of device \"{ParentDevice.Name}\".");

            // Rejects a field object owned by another device even when a field of the same name is
            // mapped here.
            if (field.Device != ParentDevice)
                throw new ArgumentException($"Instance of {nameof(field)} \"{field.Name}\" has a different owner device (\"{field.Device.Name}\") than NVM (\"{ParentDevice.Name}\")");

            if (!pagemapping.TryGetValue(field.Name, out var SpanMapping))
                throw new ArgumentException($"{nameof(field)} \"{field.Name}\" not found on NVM page \"{GetEnumValue(pageFlag)}\" (page flag = {pageFlag}) of device \"{ParentDevice.Name}\".");

            SetFieldValue(SpanMapping, field.Value);
        }

        /// <inheritdoc cref="SetFieldValue(IDV2Numeric{ulong}, uint)"/>
        public void SetFieldValue(IDV2Numeric<ulong> field, ulong value, uint pageFlag)
        {
            if (!NVMFieldsLookupByPageFlag.TryGetValue(pageFlag, out var pagemapping))
                throw new ArgumentException($"{nameof(pageFlag)} ({pageFlag}) does not map to any of the NVM pages of device \"{ParentDevice.Name}\".");

            if (!pagemapping.TryGetValue(field.Name, out var SpanMapping))
                throw new ArgumentException($"{nameof(field)} \"{field.Name}\" not found on NVM page \"{GetEnumValue(pageFlag)}\" (page flag = {pageFlag}) of device \"{ParentDevice.Name}\".");

            SetFieldValue(SpanMapping, value);
        }

        public void SetFieldValue(IDV2Numeric<ulong> field, string pageName)
        {
            if (!PageFlagLookupByPageName.TryGetValue(pageName, out var pageFlag))
                throw new ArgumentException($"{nameof(pageName)} \"{pageName}\" is not a recognized NVM page name of device \"{ParentDevice.Name}\".");

            if (field.Device != ParentDevice)
                throw new ArgumentException($"Instance of {nameof(field)} \"{field.Name}\" has a different owner device (\"{field.Device.Name}\") than NVM (\"{ParentDevice.Name}\")");

            if (!NVMFieldsLookupByPageFlag[pageFlag].TryGetValue(field.Name, out var SpanMapping))
                throw new ArgumentException($"{nameof(field)} \"{field.Name}\" not found on NVM page \"{pageName}\" (page flag = {pageFlag}) of device \"{ParentDevice.Name}\".");

            SetFieldValue(SpanMapping, field.Value);
        }

        /// <inheritdoc cref="SetFieldValue(IDV2Numeric{ulong}, uint)"/>
        public void SetFieldValue(IDV2Numeric<ulong> field, ulong value, string pageName)
        {
            if (!PageFlagLookupByPageName.TryGetValue(pageName, out var pageFlag))
                throw new ArgumentException($"{nameof(pageName)} \"{pageName}\" is not a recognized NVM page name of device \"{ParentDevice.Name}\".");

            if (!NVMFieldsLookupByPageFlag[pageFlag].TryGetValue(field.Name, out var SpanMapping))
                throw new ArgumentException($"{nameof(field)} \"{field.Name}\" not found on NVM page \"{pageName}\" (page flag = {pageFlag}) of device \"{ParentDevice.Name}\".");

            SetFieldValue(SpanMapping, value);
        }

        /// <summary>
        /// Returns the full NVM data row (all bits without masking).
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public ulong GetRow(uint address)
        {
            // Any NVMData key is accepted, including gap addresses between partitions.
            if (!NVMData.TryGetValue(address, out ulong value))
                throw new ArgumentException($"{nameof(address)} {address} is not present in the NVM map of device \"{ParentDevice.Name}\".");
            return value;
        }

        /// <summary>
        /// Returns the NVM data row filtered with the mask of the given page.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public ulong GetRow(uint address, uint pageFlag)
        {
            if (!NVMData.TryGetValue(address, out ulong value))
                throw new ArgumentException($"{nameof(address)} {address} is not present in the NVM map of device \"{ParentDevice.Name}\".");
            if (!PageMasks.TryGetValue(pageFlag, out var pagemask))
                throw new ArgumentException($"{nameof(pageFlag)} ({pageFlag}) does not map to any of the NVM pages of device \"{ParentDevice.Name}\".");

            // Keeps only bits that some field on this page maps at this address.
            return (value & pagemask[address]);
        }

        public ulong GetRow(uint address, string pageName)
        {
            if (!NVMData.TryGetValue(address, out ulong value))
                throw new ArgumentException($"{nameof(address)} {address} is not present in the NVM map of device \"{ParentDevice.Name}\".");
            if (!PageFlagLookupByPageName.TryGetValue(pageName, out var pageFlag))
                throw new ArgumentException($"{nameof(pageName)} \"{pageName}\" is not a recognized NVM page name of device \"{ParentDevice.Name}\".");

            return value & PageMasks[pageFlag][address];
        }

        /// <summary>
        /// Sets an NVM memory address to a specific value whose bits will be masked by the address' size in bits.
        /// </summary>
        public void SetRow(uint address, ulong val)
        {
            int index = IndexOf(address);
            if (index == -1)
                throw new ArgumentException($"{nameof(address)} {address} is not present in the NVM map of device \"{ParentDevice.Name}\".");
            // Clips to the partition width. For example, writing 0x1FF to an 8-bit partition
            // stores 0xFF.
            NVMData[address] = val & DataMask[index];
        }

        /// <summary>
        /// Sets an NVM memory address to a specific value and then masks it using the page mask. Furthermore, bits that are
        /// not defined for the size of the address are masked out.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public void SetRow(uint address, ulong val, uint pageFlag)
        {
            int index = IndexOf(address);
            if (index == -1)
                throw new ArgumentException($"{nameof(address)} {address} is not present in the NVM map of device \"{ParentDevice.Name}\".");
            if (!PageMasks.TryGetValue(pageFlag, out var pagemask))
                throw new ArgumentException($"{nameof(pageFlag)} ({pageFlag}) does not map to any of the NVM pages of device \"{ParentDevice.Name}\".");

            var mask = pagemask[address];
            // Bits outside the page mask keep their old value. For example, mask 0x0F, old 0xA5
            // and val 0x3C give 0xAC.
            NVMData[address] = (NVMData[address] & ~mask) | (val & mask & DataMask[index]);
        }

        public void SetRow(uint address, ulong val, string pageName)
        {
            int index = IndexOf(address);
            if (index == -1)
                throw new ArgumentException($"{nameof(address)} {address} is not present in the NVM map of device \"{ParentDevice.Name}\".");
            if (!PageFlagLookupByPageName.TryGetValue(pageName, out var pageFlag))
                throw new ArgumentException($"{nameof(pageName)} \"{pageName}\" is not a recognized NVM page name of device \"{ParentDevice.Name}\".");

            var mask = PageMasks[pageFlag][address];
            NVMData[address] = (NVMData[address] & ~mask) | (val & mask & DataMask[index]);
        }

        /// <summary>
        /// Updates the NVM data rows using the current value of the registers of the given page instance.
        /// </summary>
        public void CopyRegistersToPage(uint pageFlag)
        {
            if (!NVMFieldsLookupByPageFlag.TryGetValue(pageFlag, out var pagemapping))
                throw new ArgumentException($"{nameof(pageFlag)} ({pageFlag}) does not map to any of the NVM pages of device \"{ParentDevice.Name}\".");
            
            // Names that are neither a register field nor a ulong numeric variable are skipped
            // silently rather than throwing.
            foreach (var (fieldName, SpanMapping) in pagemapping)
            {
                if(ParentDevice.Fields.TryGetValue(fieldName,out var field))
                    SetFieldValue(SpanMapping, field.Value);
                else if(ParentDevice.Variables.TryGetValue(fieldName, out var var)) 
                    if(var is IDV2Numeric<ulong> value) SetFieldValue(SpanMapping, value.Value);
            }
        }

        /// <inheritdoc cref="CopyRegistersToPage(uint)"/>
        public void CopyRegistersToPage(string pageName)
        {
            if (!PageFlagLookupByPageName.TryGetValue(pageName, out var pageFlag))
                throw new ArgumentException($"{nameof(pageName)} \"{pageName}\" is not a recognized NVM page name of device \"{ParentDevice.Name}\".");
                
            foreach (var (fieldName, SpanMapping) in NVMFieldsLookupByPageFlag[pageFlag])
            {
                if(ParentDevice.Fields.TryGetValue(fieldName,out var field))
                    SetFieldValue(SpanMapping, field.Value);
                else if(ParentDevice.Variables.TryGetValue(fieldName, out var var)) 
                    if(var is IDV2Numeric<ulong> value) SetFieldValue(SpanMapping, value.Value);
            }
        }

        /// <summary>
        /// Updates the values of all registers of the given page instance using the current NVM data rows.
        /// </summary>
        public void CopyPageToRegisters(uint pageFlag)
        {
            if (!NVMFieldsLookupByPageFlag.TryGetValue(pageFlag, out var pagemapping))
                throw new ArgumentException($"{nameof(pageFlag)} ({pageFlag}) does not map to any of the NVM pages of device \"{ParentDevice.Name}\".");

            foreach (var (fieldName, SpanMapping) in pagemapping)
            {
                if(ParentDevice.Fields.TryGetValue(fieldName,out var field))
                    field.Value = GetFieldValue(SpanMapping);
                else if(ParentDevice.Variables.TryGetValue(fieldName, out var var)) 
                    if(var is IDV2Numeric<ulong> value) value.Value = GetFieldValue(SpanMapping);
            }
        }

        /// <inheritdoc cref="CopyPageToRegisters(uint)"/>
        public void CopyPageToRegisters(string pageName)
        {
            if (!PageFlagLookupByPageName.TryGetValue(pageName, out var pageFlag))
                throw new ArgumentException($"{nameof(pageName)} \"{pageName}\" is not a recognized NVM page name of device \"{ParentDevice.Name}\".");
            
            foreach (var (fieldName, SpanMapping) in NVMFieldsLookupByPageFlag[pageFlag])
            {
                if(ParentDevice.Fields.TryGetValue(fieldName,out var field))
                    field.Value = GetFieldValue(SpanMapping);
                else if(ParentDevice.Variables.TryGetValue(fieldName, out var var)) 
                    if(var is IDV2Numeric<ulong> value) value.Value = GetFieldValue(SpanMapping);
            }
        }

        /// <summary>
        /// Imports a full NVM image into the NVM. The import addresses are taken without selecting a particular page.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public void ImportNVM(uint[] addresses, ulong[] data)
        {
            // Every address is checked before any write, so a bad address leaves the NVM
            // unchanged.
            if (addresses.Length != data.Length)
                throw new ArgumentException($"{nameof(addresses)} argument length (got {addresses.Length}) must be equal to {nameof(data)} argument length (got {data.Length}).");

            for (int i = 0; i < addresses.Length; i++)
            {
                if (!NVMData.ContainsKey(addresses[i]))
                    throw new ArgumentException($"{nameof(addresses)}[{i}] ({addresses[i]}) is not present in the NVM map of device \"{ParentDevice.Name}\".");
            }
            for (int i = 0; i < addresses.Length; i++)
            {
                NVMData[addresses[i]] = data[i] & DataMask[IndexOf(addresses[i])];
            }
        }

        /// <summary>
        /// Imports an NVM image into the NVM, masking the data with the mask of the specified page.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public void ImportNVM(uint[] addresses, ulong[] data, uint pageFlag)
        {
            if (addresses.Length != data.Length)
                throw new ArgumentException($"{nameof(addresses)} argument length (got {addresses.Length}) must be equal to {nameof(data)} argument length (got {data.Length}).");

            for (int i = 0; i < addresses.Length; i++)
            {
                if (!NVMData.ContainsKey(addresses[i]))
                    throw new ArgumentException($"{nameof(addresses)}[{i}] ({addresses[i]}) is not present in the NVM map of device \"{ParentDevice.Name}\".");
            }
            if (!PageMasks.TryGetValue(pageFlag, out var pagemask))
                throw new ArgumentException($"{nameof(pageFlag)} ({pageFlag}) does not map to any of the NVM pages of device \"{ParentDevice.Name}\".");

            for (int i = 0; i < addresses.Length; i++)
            {
                var address = addresses[i]; var mask = pagemask[address];
                // Merges only the page's bits, then clips to the partition width. For example,
                // mask 0xF0, old 0x12 and data 0xAB give 0xA2.
                NVMData[address] = ((NVMData[address] & ~mask) | (data[i] & mask)) & DataMask[IndexOf(address)];
            }
        }

        public void ImportNVM(uint[] addresses, ulong[] data, string pageName)
        {
            if (addresses.Length != data.Length)
                throw new ArgumentException($"{nameof(addresses)} argument length (got {addresses.Length}) must be equal to {nameof(data)} argument length (got {data.Length}).");
            if (!PageFlagLookupByPageName.TryGetValue(pageName, out var pageFlag))
                throw new ArgumentException($"{nameof(pageName)} \"{pageName}\" is not a recognized NVM page name of device \"{ParentDevice.Name}\".");

            var mask = PageMasks[pageFlag];

            for (int i = 0; i < addresses.Length; i++)
            {
                var address = addresses[i]; var msk = mask[address];
                NVMData[address] = ((NVMData[address] & ~msk) | (data[i] & msk)) & DataMask[IndexOf(address)];
            }
        }

        /// <summary>
        /// Exports the full NVM image contained in the NVM.
        /// </summary>
        public (uint[], ulong[]) ExportNVM()
        {
            // Sized by RowCount and filled partition by partition in ascending order, so gap
            // addresses are never exported.
            uint[] addresses = new uint[RowCount];
            ulong[] data = new ulong[RowCount];
            int pos = 0;
            for (int i = 0; i < StartAddress.Length; i++)
            {
                for (uint a = StartAddress[i]; a <= EndAddress[i]; a++)
                {
                    addresses[pos] = a;
                    data[pos++] = NVMData[a];
                }
            }
            return (addresses, data);
        }

        /// <summary>
        /// Exports an NVM image from the NVM, masking the data with the mask of the specified page, so that only the data
        /// belonging to that page is present in the returned image.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public (uint[] addresses, ulong[] data) ExportNVM(uint pageFlag)
        {
            List<uint> addresses = new();
            List<ulong> data = new();
            if (!PageMasks.TryGetValue(pageFlag, out var pagemask))
                throw new ArgumentException($"{nameof(pageFlag)} ({pageFlag}) does not map to any of the NVM pages of device \"{ParentDevice.Name}\".");

            for (int i = 0; i < StartAddress.Length; i++)
            {
                for (uint a = StartAddress[i]; a <= EndAddress[i]; a++)
                {
                    // Rows where the page maps no bits are left out, so the result can be shorter
                    // than RowCount, or empty for a page with no fields.
                    if (pagemask[a] != 0)
                    {
                        addresses.Add(a);
                        data.Add(NVMData[a] & pagemask[a]);
                    }
                }
            }
            return (addresses.ToArray(), data.ToArray());
        }

        public (uint[] addresses, ulong[] data) ExportNVM(string pageName)
        {
            if (!PageFlagLookupByPageName.TryGetValue(pageName, out var pageFlag))
                throw new ArgumentException($"{nameof(pageName)} \"{pageName}\" is not a recognized NVM page name of device \"{ParentDevice.Name}\".");

            List<uint> addresses = new();
            List<ulong> data = new();
            var mask = PageMasks[pageFlag];

            for(int i = 0; i < StartAddress.Length; i++)
            {
                for(uint address = StartAddress[i]; address <= EndAddress[i]; address++)
                {
                    if(mask[address] != 0)
                    {
                        addresses.Add(address);
                        data.Add(NVMData[address] & mask[address]);   
                    }
                }
            }

            return (addresses.ToArray(), data.ToArray());
        }

        public SpanMapping GetFieldMetadata(string fieldName, uint pageFlag)
        {
            if (!NVMFieldsLookupByPageFlag.TryGetValue(pageFlag, out var pagemapping))
                throw new ArgumentException($"{nameof(pageFlag)} ({pageFlag}) does not map to any of the NVM pages of device \"{ParentDevice.Name}\".");

            if (!pagemapping.TryGetValue(fieldName, out var SpanMapping))
                throw new ArgumentException($"{nameof(fieldName)} \"{fieldName}\" not found on NVM page \"{GetEnumValue(pageFlag)}\" (page flag = {pageFlag}) of device \"{ParentDevice.Name}\".");

            return SpanMapping;
        }

        public SpanMapping GetFieldMetadata(string fieldName, string pageName)
        {
            if (!PageFlagLookupByPageName.TryGetValue(pageName, out uint pageFlag))
                throw new ArgumentException($"{nameof(pageName)} \"{pageName}\" is not a recognized NVM page name of device \"{ParentDevice.Name}\".");
            if (!NVMFieldsLookupByPageFlag[pageFlag].TryGetValue(fieldName, out var SpanMapping))
                throw new ArgumentException($"{nameof(fieldName)} \"{fieldName}\" not found on NVM page \"{pageName}\" (page flag = {pageFlag}) of device \"{ParentDevice.Name}\".");

            return SpanMapping;
        }

        public SpanMapping GetFieldMetadata(IDV2Numeric<ulong> field, uint pageFlag)
        {
            if (!NVMFieldsLookupByPageFlag.TryGetValue(pageFlag, out var pagemapping))
                throw new ArgumentException($"{nameof(pageFlag)} ({pageFlag}) does not map to any of the NVM pages of device \"{ParentDevice.Name}\".");

            if (!pagemapping.TryGetValue(field.Name, out var SpanMapping))
                throw new ArgumentException($"{nameof(field)} \"{field.Name}\" not found on NVM page \"{GetEnumValue(pageFlag)}\" (page flag = {pageFlag}) of device \"{ParentDevice.Name}\".");

            return SpanMapping;
        }

        public SpanMapping GetFieldMetadata(IDV2Numeric<ulong> field, string pageName)
        {
            if (!PageFlagLookupByPageName.TryGetValue(pageName, out uint pageFlag))
                throw new ArgumentException($"{nameof(pageName)} \"{pageName}\" is not a recognized NVM page name of device \"{ParentDevice.Name}\".");
            if (!NVMFieldsLookupByPageFlag[pageFlag].TryGetValue(field.Name, out var SpanMapping))
                throw new ArgumentException($"{nameof(field)} \"{field.Name}\" not found on NVM page \"{pageName}\" (page flag = {pageFlag}) of device \"{ParentDevice.Name}\".");

            return SpanMapping;
        }

        /// <summary>
        /// Gets the metadata of a given field across all pages where it's present.
        /// </summary>
        /// <returns> A dictionary which maps page values (uint) on the associated metadata (SpanMapping) for the
        /// specified field. </returns>
        /// <exception cref="ArgumentException"></exception>
        public Dictionary<uint, SpanMapping> GetFieldMetadata(string fieldName)
        {
            Dictionary<uint, SpanMapping> PageSpanMaps = new();
            foreach (var (page, pagemapping) in NVMFieldsLookupByPageFlag)
            {
                if (pagemapping.TryGetValue(fieldName, out var SpanMapping))
                {
                    PageSpanMaps[page] = SpanMapping;
                }
            }
            // A name mapped on no page throws rather than returning an empty dictionary.
            if (PageSpanMaps.Count > 0) return PageSpanMaps;

            throw new ArgumentException($"{nameof(fieldName)} \"{fieldName}\" not mapped to any of the NVM pages of device \"{ParentDevice.Name}\".");
        }

        public Dictionary<uint, SpanMapping> GetFieldMetadata(IDV2Numeric<ulong> field)
            => GetFieldMetadata(field.Name);

        /// <summary>
        /// Gets the metadata of all fields across all pages where each is present.
        /// </summary>
        /// <returns>
        /// A dictionary that maps field names (string) onto an inner dictionary. This dictionary maps page values (uint) on the 
        /// associated metadata (SpanMapping) for the specified field.
        /// </returns>
        public Dictionary<string, Dictionary<uint, SpanMapping>> GetFieldMetadata()
        {
            Dictionary<string, Dictionary<uint, SpanMapping>> PageSpanMaps = new();
            foreach (var (page, pagemapping) in NVMFieldsLookupByPageFlag)
            {
                foreach (var (fieldName, SpanMapping) in pagemapping)
                {
                    // TryAdd creates the inner dictionary only the first time a name is seen, and
                    // later pages add to it.
                    PageSpanMaps.TryAdd(fieldName, new());
                    PageSpanMaps[fieldName][page] = SpanMapping;
                }
            }
            return PageSpanMaps;
        }
    }
}
