/*
 * Keeps a cached image of a device's registers and moves values between that cache, the hardware
 * and mapped fields. The cache is built from configured structural spans, which are address ranges
 * with data widths, and display spans, which are the addresses actually held as Register objects.
 * Mapped fields read and write bits of that cache, and the hardware is reached through
 * IOController. Every DoWrite and DoRead overload takes _lock and, when an address lies in a page
 * span whose page field is not known to hold the right value, puts a page-select write in front of
 * it. It then sends the batch and logs it; when syncing it also updates the cache and propagates
 * changes to linked fields. Fields must be mapped with MapFieldsToRegisters before field writes or
 * page switches, because overlap synchronisation looks them up in RegistersByField.
 */
using Nito.AsyncEx;
using Pages.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using USBIO;

namespace Pages
{
    public partial class RegisterMap : IDisposable
    {
        /// <summary>
        /// Set true while a DoWrite or DoRead overload, or the broadcast in ImportRegisters, holds
        /// _lock, and set back to false when that work finishes.
        /// </summary>
        public bool IsRegMapLocked {  get; private set; }
        public bool IsPaged { get; private set; }
        /// <summary>
        /// Starts true, so the first access to a paged address always sends its page-select
        /// preamble. GetPagePreamble clears it. Interrupted transactions, non-synced I/O, imports
        /// and SetUncertainPageState set it again.
        /// </summary>
        public bool IsPageStateUncertain { get; set; } = true;

        private readonly Device device;
        /// <summary>
        /// True when the device name matches the IsLMX248x pattern; it selects the alternate
        /// unpacker in SetupTP1ImportFunction.
        /// </summary>
        private readonly bool enableLMX248xEHack;

        /// <summary>
        /// Structural spans cover every addressable register and give each one its data width.
        /// Lookups go through SearchTree, which returns null for addresses outside all spans.
        /// </summary>
        private readonly RegisterSearchTree<RegisterStructureData> structureTree;
        /// <summary>
        /// Null until AddPagePreambleData runs; while it is null, TryGetNewPage never reports a
        /// page switch.
        /// </summary>
        private RegisterSearchTree<RegisterPageData>?              pageTree;
        /// <summary>
        /// Every cached display address, in the order the display spans were listed. It is the
        /// default order for write-all, read-all, get-all and export.
        /// </summary>
        public  readonly uint[]                                    AllDisplayAddressesInOrder;

        /// <summary>
        /// Holds one Register per display address only, so an address can be structural yet absent
        /// here; the Contains overloads distinguish the two cases.
        /// </summary>
        internal readonly Dictionary<uint, Register>                        Registers        = new Dictionary<uint, Register>();
        /// <summary>
        /// Distinct registers touched by each mapped field. MapFieldsToRegisters fills it, and
        /// overlap synchronisation reads it.
        /// </summary>
        private readonly  Dictionary<IMappedField, List<Register>>          RegistersByField = new Dictionary<IMappedField, List<Register>>();

        /// <summary>
        /// Serialises register I/O and cache updates. It is taken synchronously with Lock() and,
        /// being an AsyncLock, is not reentrant, so code already holding it must call the Enqueue
        /// helpers rather than another DoWrite or DoRead.
        /// </summary>
        private readonly AsyncLock                                          _lock = new AsyncLock();
        /// <summary>
        /// Turns one hex line of the TP1 import format into (address, value). It is null until
        /// SetupTP1ImportFunction runs, and ProcessInputLinesTP1 throws while it is null.
        /// </summary>
        private          Func<string, (uint, ulong)>?                       TP1HexRegisterImportUnpackerFunction;
        private          bool                                               _disposed;

        /// <summary>
        /// Matches the device names for which enableLMX248xEHack is set, with or without a trailing
        /// E.
        /// </summary>
        [GeneratedRegex("^LMX248[567]E?$")]
        private static partial Regex IsLMX248x();

        #region ConstructorAndValidation
        /// <summary>
        /// Validates the configuration unless skipINIValidation is set. It then builds the
        /// structure tree, creates a Register for each display address and, when all three TP1
        /// lengths are given, installs the TP1 unpacker. Each section may be given as start plus
        /// row count or as start plus stop. Validation and maxAddress try row counts first, while
        /// building the tree prefers the stop arrays.
        /// </summary>
        public RegisterMap(Device device, uint[] addresses, ulong[]? rowCounts, uint[]? stops, uint[] dataSizes, uint[] displayAddresses, ulong[]? displayRowCounts, uint[]? displayStops, uint? tp1RegisterLength, uint? tp1ControlLength, uint? tp1ControlLengthOffset, bool skipINIValidation = false)
        {

            // Highest structural address, taken from the final array entry when row counts are
            // used: addresses {0, 0x40} with rowCounts {0x40, 0x20} give 0x40 + 0x20 - 1 = 0x5F.
            // It bounds the display spans and the TP1 control length, and it sets the address bit
            // width.
            uint maxAddress;
            if (!skipINIValidation)
            {
                #region ValidateStructure
                if (rowCounts != null)
                {
                    ValidateRegisterStructure(device, addresses, rowCounts, dataSizes);
                    maxAddress = (uint)(addresses[addresses.Length - 1] + rowCounts[rowCounts.Length - 1] - 1);
                }
                else if (stops != null)
                {
                    ValidateRegisterStructure(device, addresses, stops, dataSizes);
                    maxAddress = stops[stops.Length - 1];
                }
                else
                {
                    throw new TICSProException($"{device.OnFail}\r\n[REGISTERS] section: Neither ROWCOUNT nor ADDRESS_STOP key are defined.", ExceptionSeverity.Unknown);
                }
                #endregion ValidateStructure

                #region ValidateTP1
                // Runs after maxAddress is known, because the TP1 control length is checked
                // against it. A false return, meaning some TP1 value is missing, is ignored here.
                ValidateTP1ImportMetadata(device, tp1RegisterLength, tp1ControlLength, tp1ControlLengthOffset, maxAddress);
                #endregion ValidateTP1
                
                #region ValidateDisplayAndDefineRegisters
                if (displayRowCounts != null)
                {
                    ValidateRegisterDisplay(device, displayAddresses, displayRowCounts, maxAddress);
                }
                else if (displayStops != null)
                {
                    ValidateRegisterDisplay(device, displayAddresses, displayStops, maxAddress);
                }
                else
                {
                    throw new TICSProException($"{device.OnFail}\r\n[REGISTERS.DISPLAY] section: Neither ROWCOUNT nor ADDRESS_STOP key are defined.", ExceptionSeverity.Unknown);
                }
                #endregion ValidateDisplayAndDefineRegisters
            }
            else
            {
                #region GetMaxAddressFromSpans
                // With validation skipped, maxAddress is still needed for the address width below,
                // so it is derived the same way without any checks.
                if (rowCounts != null)
                {
                    maxAddress = (uint)(addresses[addresses.Length - 1] + rowCounts[rowCounts.Length - 1] - 1);
                }
                else if (stops != null)
                {
                    maxAddress = stops[stops.Length - 1];
                }
                else
                {
                    throw new TICSProException($"{device.OnFail}\r\n[REGISTERS] section: Neither ROWCOUNT nor ADDRESS_STOP key are defined.", ExceptionSeverity.Unknown);
                }
                #endregion GetMaxAddressFromSpans
            }

            #region DefineRegisters
            this.device     = device;
            // Must be set before SetupTP1ImportFunction runs at the end of the constructor, since
            // the unpacker chosen there depends on it.
            enableLMX248xEHack  = IsLMX248x().Match(device.Name).Success;

            #region DefineStructure
            // structureTree must exist before the display loop below, because TryGetDataSize reads
            // it to give each Register its width. Spans are sorted by start address before the
            // tree is built.
            if (stops != null)
            {
                RegisterStructureData[] reg = addresses.Select((_, i) => new RegisterStructureData(addresses[i], stops[i], dataSizes[i]))
                                                       .OrderBy(x => x.StartAddress)
                                                       .ToArray();
                structureTree = new RegisterSearchTree<RegisterStructureData>(reg);
            }
            else if (rowCounts != null)
            {
                RegisterStructureData[] reg = addresses.Select((_, i) => new RegisterStructureData(addresses[i], (uint)(addresses[i] + rowCounts[i] - 1), dataSizes[i]))
                                                       .OrderBy(x => x.StartAddress)
                                                       .ToArray();
                structureTree = new RegisterSearchTree<RegisterStructureData>(reg);
            }
            else
            {
                // Reached only if both arrays are null, which the checks above have already
                // rejected by throwing.
                throw new NullReferenceException("UNREACHABLE");
            }
            #endregion DefineStructure

            #region DefineDisplay
            // regSize becomes the bit width of maxAddress: it grows until no bit at or above
            // position regSize is set. For 0x5F, sizes 1 to 6 still leave bit 6 set, so the loop
            // stops at 7; a maxAddress of 0 yields 1.
            int regSize = 1;
            while (((long)maxAddress & ~((1L << regSize) - 1)) != 0)
            {
                regSize += 0x01;
            }

            // Total number of display addresses, used to size AllDisplayAddressesInOrder exactly.
            ulong capacity = 0;
            if (displayRowCounts != null)
            {
                for (int i = 0; i < displayRowCounts.Length; i++)
                {
                    capacity += displayRowCounts[i];
                }
                AllDisplayAddressesInOrder = new uint[capacity];

                var k = 0;
                for (int i = 0; i < displayAddresses.Length; i++)
                {
                    for (int j = 0; j < (long)displayRowCounts[i]; j++)
                    {
                        uint address = (uint)(displayAddresses[i] + j);
                        // The return value is ignored. After validation every display address lies
                        // inside the contiguous structure 0..maxAddress, so a width is found.
                        TryGetDataSize(address, out var dataSize);
                        // Dictionary.Add throws on a repeated address, so overlapping display
                        // spans that skipped validation fail here.
                        Registers.Add(address, new Register(address,
                                                               regSize,
                                                               dataSize));
                        AllDisplayAddressesInOrder[k++] = address;
                    }
                }
            }
            else if (displayStops != null)
            {
                for (int i = 0; i < displayStops.Length; i++)
                {
                    // Span size is stop + 1 - start, computed in ulong; for example, start 0x10
                    // and stop 0x1F add 16.
                    capacity += displayStops[i] + 0x1ul - displayAddresses[i];
                }
                AllDisplayAddressesInOrder = new uint[capacity];

                var k = 0;
                for (uint i = 0; i < displayAddresses.Length; i++)
                {
                    for (uint j = displayAddresses[i]; j <= displayStops[i]; j++)
                    {
                        TryGetDataSize(j, out var dataSize);
                        Registers.Add(j, new Register(j,
                                                         regSize,
                                                         dataSize));
                        AllDisplayAddressesInOrder[k++] = j;
                    }
                }
            }
            else
            {
                throw new NullReferenceException("UNREACHABLE");
            }
            #endregion DefineDisplay

            #region DefineTP1ImportFunction
            // The unpacker is installed only when all three TP1 values are present; otherwise
            // ProcessInputLinesTP1 refuses to run.
            if (tp1RegisterLength != null && tp1ControlLength != null && tp1ControlLengthOffset != null)
            {
                SetupTP1ImportFunction((int)tp1RegisterLength.Value, (int)tp1ControlLength.Value, (int)tp1ControlLengthOffset.Value);
            }
            #endregion DefineTP1ImportFunction

            #endregion DefineRegisters
        }

        /// <summary>
        /// Requires equal, non-empty arrays, non-zero row counts, data sizes below 32 and no span
        /// ending past 2^32-1. Sorted by start, the spans must begin at 0 and follow each other
        /// with no gap or overlap. For example, [0,0x3F] then [0x40,0x5F] passes, while [0,0x3F]
        /// then [0x41,...] throws.
        /// </summary>
        public static  void ValidateRegisterStructure(Device device, uint[] addresses, ulong[] rowCounts, uint[] dataSizes)
        {
            string OnFail(Device f)
            {
                return $"{f.OnFail}\r\n[REGISTERS] section: ";
            }

            #region RegisterStructureDataSanityChecks
            if (addresses.Length != rowCounts.Length || addresses.Length != dataSizes.Length)
            {
                throw new TICSProException($"{OnFail(device)}Length mismatch in ADDRESS, ROWCOUNT, and DATASIZE keys.", ExceptionSeverity.Unknown);
            }

            if (addresses.Length == 0)
            {
                throw new TICSProException($"{OnFail(device)}Length of ADDRESS, ROWCOUNT, and DATASIZE keys must be > 0.", ExceptionSeverity.Unknown);
            }

            for (int i = 0; i < addresses.Length; i++)
            {
                if (rowCounts[i] == 0)
                {
                    throw new TICSProException($"{OnFail(device)}ROWCOUNT[{i}]={rowCounts[i]}; ROWCOUNT values must be > 0.", ExceptionSeverity.Unknown);
                }

                // The sum is done in ulong because rowCounts is ulong, so it cannot wrap before
                // the comparison.
                if (addresses[i] + rowCounts[i] - 1ul > uint.MaxValue)
                {
                    throw new TICSProException($"{OnFail(device)}ADDRESS[{i}]={addresses[i]} + ROWCOUNT[{i}]={rowCounts[i]} - 1 >= 2^32; highest allowed address is currently 2^32-1.", ExceptionSeverity.Unknown);
                }
                
                if (dataSizes[i] == 0)
                {
                    throw new TICSProException($"{OnFail(device)}DATASIZE[{i}]={dataSizes[i]}; DATASIZE values must be > 0.", ExceptionSeverity.Unknown);
                }

                if (dataSizes[i] >= 32)
                {
                    throw new TICSProException($"{OnFail(device)}DATASIZE[{i}]={dataSizes[i]}; DATASIZE > 32 is unsupported.", ExceptionSeverity.Unknown);
                }
            }

            // Sorting lets the spans be listed in any order; Index keeps each span's original
            // position for the error text.
            var spans = addresses.Select((_, i) => new { Start = addresses[i], 
                                                         Stop = (uint)(addresses[i] + rowCounts[i] - 1), 
                                                         Index = i })
                                 .OrderBy(x => x.Start)
                                 .ToArray();

            for (int i = 1; i < spans.Length; i++)
            {
                // Each span must start exactly one past the previous stop, which rejects both gaps
                // and overlaps.
                if (spans[i - 1].Stop + 1 != spans[i].Start)
                {
                    throw new TICSProException($"{OnFail(device)}ADDRESS[{spans[i - 1].Index}]={spans[i - 1].Start} and ROWCOUNT[{spans[i - 1].Index}]{spans[i - 1].Stop + 1ul} (end address {spans[i - 1].Stop}) is not continuous with the next highest address span starting at ADDRESS[{spans[i].Index}]={spans[i].Start}; Structural address space definition must be continuous.", ExceptionSeverity.Unknown);
                }
            }

            // Together with the continuity check, this makes the structure the single range
            // 0..maxAddress.
            if (spans[0].Start != 0)
            {
                throw new TICSProException($"{OnFail(device)}Lowest address span ADDRESS{spans[0].Index}={spans[0].Start} must be == 0.", ExceptionSeverity.Unknown);
            }
            #endregion RegisterStructureDataSanityChecks
        }

        /// <summary>
        /// Applies the same rules as the row-count overload, except that each span's end comes
        /// directly from stops and its start must not exceed its stop.
        /// </summary>
        public static  void ValidateRegisterStructure(Device device, uint[] addresses, uint[] stops, uint[] dataSizes)
        {
            string OnFail(Device f)
            {
                return $"{f.OnFail}\r\n[REGISTERS] section: ";
            }

            #region RegisterStructureDataSanityChecks
            if (addresses.Length != stops.Length || addresses.Length != dataSizes.Length)
            {
                throw new TICSProException($"{OnFail(device)}Length mismatch in ADDRESS_START, ADDRESS_STOP, and DATASIZE keys.", ExceptionSeverity.Unknown);
            }

            if (addresses.Length == 0)
            {
                throw new TICSProException($"{OnFail(device)}Length of ADDRESS_START, ADDRESS_STOP, and DATASIZE keys must be > 0.", ExceptionSeverity.Unknown);
            }

            for (int i = 0; i < addresses.Length; i++)
            {
                if (addresses[i] > stops[i])
                {
                    throw new TICSProException($"{OnFail(device)}ADDRESS_START[{i}]={addresses[i]} must be <= ADDRESS_STOP[{i}]={stops[i]}.", ExceptionSeverity.Unknown);
                }

                if (stops[i] > uint.MaxValue)
                {
                    throw new TICSProException($"{OnFail(device)}ADDRESS_STOP[{i}]={stops[i]} >= 2^32; highest allowed address is currently 2^32-1.", ExceptionSeverity.Unknown);
                }
                
                if (dataSizes[i] == 0)
                {
                    throw new TICSProException($"{OnFail(device)}DATASIZE[{i}]={dataSizes[i]}; DATASIZE values must be > 0.", ExceptionSeverity.Unknown);
                }

                if (dataSizes[i] >= 32)
                {
                    throw new TICSProException($"{OnFail(device)}DATASIZE[{i}]={dataSizes[i]}; DATASIZE > 32 is unsupported.", ExceptionSeverity.Unknown);
                }
            }

            var spans = addresses.Select((_, i) => new { Start = addresses[i], 
                                                         Stop  = stops[i], 
                                                         Index = i })
                                 .OrderBy(x => x.Start)
                                 .ToArray();

            for (int i = 1; i < spans.Length; i++)
            {
                if (spans[i - 1].Stop + 1 != spans[i].Start)
                {
                    throw new TICSProException($"{OnFail(device)}ADDRESS_START[{spans[i - 1].Index}]={spans[i - 1].Start} and ADDRESS+STOP[{spans[i - 1].Index}]{spans[i - 1].Stop} is not continuous with the next highest address span starting at ADDRESS_START[{spans[i].Index}]={spans[i].Start}; Structural address space definition must be continuous.", ExceptionSeverity.Unknown);
                }
            }

            if (spans[0].Start != 0)
            {
                throw new TICSProException($"{OnFail(device)}Lowest address span ADDRESS{spans[0].Index}={spans[0].Start} must be == 0.", ExceptionSeverity.Unknown);
            }
            #endregion RegisterStructureDataSanityChecks
        }

        /// <summary>
        /// Checks that display spans are non-empty, lie within 0..maxAddress and do not overlap.
        /// Unlike the stop-based overload, it also requires the spans to be listed in ascending
        /// order.
        /// </summary>
        public static  void ValidateRegisterDisplay(Device device, uint[] displayAddresses, ulong[] displayRowCounts, uint maxAddress)
        {
            string OnFail(Device d)
            {
                return $"{d.OnFail}\r\n[REGISTERS.DISPLAY] section: ";
            }

            #region RegisterDataSanityChecks
            int length = displayAddresses.Length;
            if (length != displayRowCounts.Length)
            {
                throw new TICSProException($"{OnFail(device)}Length mismatch in ADDRESS ({length}) and ROWCOUNT ({displayRowCounts.Length}) keys.", ExceptionSeverity.Unknown);
            }

            if (length == 0)
            {
                throw new TICSProException($"{OnFail(device)}Length of ADDRESS and ROWCOUNT keys must be > 0.", ExceptionSeverity.Unknown);
            }

            ulong[] displayEndAddrs = new ulong[length];
            for (int i = 0; i < length; i++)
            {
                // End addresses are computed in ulong, so a span running past 2^32-1 is caught
                // rather than wrapping; start 0x10 with row count 4 ends at 0x13.
                displayEndAddrs[i] = displayAddresses[i] + displayRowCounts[i] - 1;
                if (displayEndAddrs[i] > uint.MaxValue)
                {
                    throw new TICSProException($"{OnFail(device)}ADDRESS[{i}]={displayAddresses[i]} + ROWCOUNT[{i}]={displayRowCounts[i]} - 1 >= 2^32; highest acceptable address is currently 2^32-1.", ExceptionSeverity.Unknown);
                }

                // A following span that starts below this span's end throws, which also rejects a
                // span listed before one with a lower start.
                if (i + 1 < length && displayAddresses[i + 1] < displayEndAddrs[i])
                {
                    throw new TICSProException($"{OnFail(device)}ADDRESS[{i + 1}]={displayAddresses[i + 1]} must be >= ADDRESS[{i}] + ROWCOUNT[{i}] ({displayEndAddrs[i]}).", ExceptionSeverity.Unknown);
                }
            }

            for (int i = 0; i < length; i++)
            {
                if (displayAddresses[i] > maxAddress)
                {
                    throw new TICSProException($"{OnFail(device)}ADDRESS[{i}]={displayAddresses[i]}; ADDRESS values must be <= maximum structurally-defined register address (0x{maxAddress:X}, R{maxAddress}).", ExceptionSeverity.Unknown);
                }

                if (displayRowCounts[i] == 0)
                {
                    throw new TICSProException($"{OnFail(device)}ROWCOUNT[{i}]={displayRowCounts[i]}; ROWCOUNT values must be > 0.", ExceptionSeverity.Unknown);
                }

                if (displayEndAddrs[i] > maxAddress)
                {
                    throw new TICSProException($"{OnFail(device)}ADDRESS[{i}]={displayAddresses[i]} + ROWCOUNT[{i}]={displayRowCounts[i]} - 1 = {displayEndAddrs[i]}; Terminal display address value must be <= maximum structurally defined register address (0x{maxAddress:X}, R{maxAddress}).", ExceptionSeverity.Unknown);
                }
            }

            // Every pair is tested four ways. If two spans share any address, at least one
            // endpoint of one lies inside the other, so these tests catch every overlap, including
            // identical spans.
            for (int i = 0; i < length; i++)
            {
                for (int j = i + 1; j < length; j++)
                {
                    if (displayAddresses[j] >= displayAddresses[i] && displayAddresses[j] <= displayEndAddrs[i])
                    {
                        throw new TICSProException($"{OnFail(device)}ADDRESS[{j}]={displayAddresses[j]} overlaps interval defined by ADDRESS[{i}]={displayAddresses[i]} and ROWCOUNT[{i}]={displayRowCounts[i]} (endpoint address {displayEndAddrs[i]}). Display addresses must be unique, non-overlapping spans.", ExceptionSeverity.Unknown);
                    }
                    if (displayEndAddrs[j] >= displayAddresses[i] && displayEndAddrs[j] <= displayEndAddrs[i])
                    {
                        throw new TICSProException($"{OnFail(device)}ROWCOUNT[{j}]={displayRowCounts[j]} (endpoint address {displayEndAddrs[j]} overlaps interval defined by ADDRESS[{i}]={displayAddresses[i]} and ROWCOUNT[{i}]={displayRowCounts[i]} (endpoint address {displayEndAddrs[i]}). Display addresses must be unique, non-overlapping spans.", ExceptionSeverity.Unknown);
                    }
                    if (displayAddresses[i] >= displayAddresses[j] && displayAddresses[i] <= displayEndAddrs[j])
                    {
                        throw new TICSProException($"{OnFail(device)}ADDRESS[{i}]={displayAddresses[i]} overlaps interval defined by ADDRESS[{j}]={displayAddresses[j]} and ROWCOUNT[{j}]={displayRowCounts[j]} (endpoint address {displayEndAddrs[j]}). Display addresses must be unique, non-overlapping spans.", ExceptionSeverity.Unknown);
                    }
                    if (displayEndAddrs[i] >= displayAddresses[j] && displayEndAddrs[i] <= displayEndAddrs[j])
                    {
                        throw new TICSProException($"{OnFail(device)}ROWCOUNT[{i}]={displayRowCounts[i]} (endpoint address {displayEndAddrs[i]} overlaps interval defined by ADDRESS[{j}]={displayAddresses[j]} and ROWCOUNT[{j}]={displayRowCounts[j]} (endpoint address {displayEndAddrs[j]}). Display addresses must be unique, non-overlapping spans.", ExceptionSeverity.Unknown);
                    }
                }
            }
            #endregion RegisterDataSanityChecks
        }

        /// <summary>
        /// Stop-based form of the display checks: each span lies within maxAddress with its start
        /// not above its stop, and no two spans share an address. Listing order is free here.
        /// </summary>
        public static  void ValidateRegisterDisplay(Device device, uint[] startAddress, uint[] stopAddress, uint maxAddress)
        {
            string OnFail(Device f)
            {
                return $"{f.OnFail}\r\n[REGISTERS.DISPLAY] section: ";
            }

            #region RegisterDataSanityChecks
            var spanCount = startAddress.Length;
            if (spanCount != stopAddress.Length)
            {
                throw new TICSProException($"{OnFail(device)}Length mismatch in ADDRESS_START ({spanCount}) and ADDRESS_STOP ({stopAddress.Length}) keys.", ExceptionSeverity.Unknown);
            }

            if (spanCount == 0)
            {
                throw new TICSProException($"{OnFail(device)}Length of ADDRESS_START and ADDRESS_STOP keys must be > 0.", ExceptionSeverity.Unknown);
            }

            for (int i = 0; i < spanCount; i++)
            {
                if (startAddress[i] > maxAddress)
                {
                    throw new TICSProException($"{OnFail(device)}ADDRESS_START[{i}]={startAddress[i]} must be ≤ maximum structurally-defined register address (0x{maxAddress:X}, R{maxAddress}).", ExceptionSeverity.Unknown);
                }

                if (stopAddress[i] > maxAddress)
                {
                    throw new TICSProException($"{OnFail(device)}ADDRESS_STOP[{i}]={stopAddress[i]} must be ≤ maximum structurally-defined register address (0x{maxAddress:X}, R{maxAddress}).", ExceptionSeverity.Unknown);
                }

                if (startAddress[i] > stopAddress[i])
                {
                    throw new TICSProException($"{OnFail(device)}ADDRESS_START[{i}]={startAddress[i]} must be ≤ ADDRESS_STOP[{i}]={stopAddress[i]}.", ExceptionSeverity.Unknown);
                }
            }

            // Same four-endpoint pair test as the row-count overload. For example, spans
            // 0x10..0x1F and 0x18..0x20 fail because the second start lies inside the first span.
            for (int i = 0; i < spanCount; i++)
            {
                for (int j = i + 1; j < spanCount; j++)
                {
                    if (startAddress[j] >= startAddress[i] && startAddress[j] <= stopAddress[i])
                    {
                        throw new TICSProException($"{OnFail(device)}ADDRESS_START[{j}]={startAddress[j]} defines an address within another span ADDRESS_START[{i}]={startAddress[i]} and ADDRESS_STOP[{i}]={stopAddress[i]}. Display addresses must be unique, non-overlapping spans.", ExceptionSeverity.Unknown);
                    }
                    if (stopAddress[j] >= startAddress[i] && stopAddress[j] <= stopAddress[i])
                    {
                        throw new TICSProException($"{OnFail(device)}ADDRESS_STOP[{j}]={stopAddress[j]} defines an address within another span ADDRESS_START[{i}]={startAddress[i]} and ADDRESS_STOP[{i}]={stopAddress[i]}. Display addresses must be unique, non-overlapping spans.", ExceptionSeverity.Unknown);
                    }
                    if (startAddress[i] >= startAddress[j] && startAddress[i] <= stopAddress[j])
                    {
                        throw new TICSProException($"{OnFail(device)}ADDRESS_START[{i}]={startAddress[i]} defines an address within another span ADDRESS_START[{j}]={startAddress[j]} and ADDRESS_STOP[{j}]={stopAddress[j]}. Display addresses must be unique, non-overlapping spans.", ExceptionSeverity.Unknown);
                    }
                    if (stopAddress[i] >= startAddress[j] && stopAddress[i] <= stopAddress[j])
                    {
                        throw new TICSProException($"{OnFail(device)}ADDRESS_STOP[{i}]={stopAddress[i]} defines an address within another span ADDRESS_START[{j}]={startAddress[j]} and ADDRESS_STOP[{j}]={stopAddress[j]}. Display addresses must be unique, non-overlapping spans.", ExceptionSeverity.Unknown);
                    }
                }
            }
            #endregion RegisterDataSanityChecks
        }

        /// <summary>
        /// Returns false without any checks when a TP1 value is missing. Otherwise the register
        /// length may be at most 32 and the control length must be below 32. The control field plus
        /// its offset must fit inside the register length, and the largest address the control
        /// field can encode must not exceed maxAddress.
        /// </summary>
        public static bool ValidateTP1ImportMetadata(Device device, uint? TP1RegisterLength, uint? TP1ControlLength, uint? TP1ControlLengthOffset, uint maxAddress)
        {
            string OnFail(Device d)
            {
                return $"{d.OnFail}\r\n[REGISTERS] section: ";
            }

            if (TP1RegisterLength == null || TP1ControlLength == null || TP1ControlLengthOffset == null)
            {
                return false;
            }


            if (TP1RegisterLength > 32)
            {
                throw new TICSProException($"{OnFail(device)}TP1_REGISTER_LENGTH must be ≤ 32 (got {TP1RegisterLength}).", ExceptionSeverity.Unknown);
            }

            if (TP1ControlLength >= 32)
            {
                throw new TICSProException($"{OnFail(device)}TP1_CONTROL_LENGTH must be < 32 (got {TP1ControlLength}).", ExceptionSeverity.Unknown);
            }

            if (TP1RegisterLength < TP1ControlLength + TP1ControlLengthOffset) 
            {
                throw new TICSProException($"{OnFail(device)}TP1_REGISTER_LENGTH must be ≥ TP1_CONTROL_LENGTH + TP1_CONTROL_LENGTH_OFFSET (got {TP1RegisterLength} < {TP1ControlLength} + {TP1ControlLengthOffset}).", ExceptionSeverity.Unknown);
            }


            // 2^control - 1 is the largest encodable address; a control length of 8 gives 255, so
            // maxAddress must be at least 0xFF.
            if ((1u << (int)TP1ControlLength.Value) - 1 > maxAddress)
            {
                throw new TICSProException($"{OnFail(device)}TP1_CONTROL_LENGTH={TP1ControlLength} implies a maximum register address greater than the structural register map maximum ({maxAddress}).", ExceptionSeverity.Unknown);
            }

            return true;
        }
        #endregion ConstructorAndValidation

        #region RegAccessors
        /// <summary>
        /// With structuralOnly, asks whether the address exists on the device at all; otherwise
        /// asks whether it has a cached Register, which only display addresses do.
        /// </summary>
        public bool Contains(uint address, bool structuralOnly = false)
        {
            return structuralOnly ? structureTree.SearchTree(address) != null : Registers.ContainsKey(address);
        }

        /// <summary>
        /// Returns the cached value; only display addresses succeed.
        /// </summary>
        public bool Contains(uint address, [NotNullWhen(true)] out ulong? value)
        {
            if (Registers.TryGetValue(address, out var r))
            {
                value = r.Data;
                return true;
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Searches the structure tree, so addresses outside the display spans also get their
        /// width. Addresses outside the structure give 0 and false.
        /// </summary>
        public bool TryGetDataSize(uint address, out uint dataSize)
        {
            var r = structureTree.SearchTree(address);
            if (r != null)
            {
                dataSize = r.DataSize;
                return true;
            }
            dataSize = 0;
            return false;
        }
        #endregion RegAccessors

        /// <summary>
        /// Builds the TP1 unpacker. The address is the ControlLength bits starting at
        /// ControlLengthOffset. The value is RegisterLength - ControlLength bits, taken from bit 0
        /// when the offset is positive, or just above the address when the offset is 0. With
        /// lengths 24 and 8 and offset 16, "123456" gives address 0x12 and value 0x3456. With
        /// offset 0, "345612" gives the same pair.
        /// </summary>
        public void SetupTP1ImportFunction(int RegisterLength, int ControlLength, int ControlLengthOffset)
        {
            ulong addrMask = (1UL << ControlLength) - 1;
            ulong dataMask = (1UL << (RegisterLength - ControlLength)) - 1;
            int dataShift  = ControlLengthOffset > 0 ? 0 : ControlLength;
            if (enableLMX248xEHack)
            {
                TP1HexRegisterImportUnpackerFunction = (string val) =>
                {
                    // Text that is not valid hex yields (0, 0) rather than throwing.
                    if (!ulong.TryParse(val, NumberStyles.HexNumber, null, out var data))
                    {
                        return (0, 0);
                    }

                    // In this variant a line whose lowest bit is clear becomes address 0 with the
                    // remaining bits as its value, so 0x10 gives (0, 0x8). Only odd values are
                    // split by the masks below.
                    if ((data & 1) == 0)
                    {
                        return (0, data >> 1);
                    }

                    uint   address = (uint)(data >> ControlLengthOffset) & (uint)addrMask;
                    ulong regValue = (data >> dataShift) & dataMask;
                    return (address, regValue);
                };
                
                return;
            }

            TP1HexRegisterImportUnpackerFunction = (string val) =>
            {
                if (!ulong.TryParse(val, NumberStyles.HexNumber, null, out var data))
                {
                    return (0, 0);
                }

                uint   address = (uint)(data >> ControlLengthOffset) & (uint)addrMask;
                ulong regValue = (data >> dataShift) & dataMask;
                return (address, regValue);
            };
        }

        #region RegisterMaps_Field_Interface

        /// <summary>
        /// Links each new field to its registers and records them in RegistersByField; a field
        /// already recorded is skipped. Each span must name a cached address and fit inside that
        /// register's width. For example, offset 12 with width 8 fails for a 16-bit register
        /// because 12 + 8 &gt; 16.
        /// </summary>
        public void MapFieldsToRegisters(ICollection<IMappedField> fields)
        {
            foreach (var field in fields)
            {
                if (RegistersByField.ContainsKey(field))
                {
                    continue;
                }

                // The entry is created before the span checks. A field that fails a check
                // therefore stays recorded with only the registers validated before the failure,
                // and a later call skips it.
                RegistersByField[field] = new List<Register>();

                var regMap = field.RegisterMapping;
                for (int i = 0; i < regMap.SpanCount; i++)
                {
                    if (!Registers.TryGetValue(regMap.Address[i], out var reg))
                    {
                        throw new TICSProException($"Failed to map field {field.Name} to device {device.Name} register map: Field {field.Name} defines a register map location in address {regMap.Address[i]} which is not defined in the register map.", ExceptionSeverity.Unknown);
                    }

                    if (regMap.MapOffset[i] >= reg.DataSize)
                    {
                        throw new TICSProException($"Failed to map field {field.Name} to device {device.Name} register map: Field {field.Name} defines a register map location in offset {regMap.MapOffset[i]} which exceeds the data width ({reg.DataSize} bits) of register address {HexFormat(regMap.Address[i], 0)} (R{regMap.Address[i]}).", ExceptionSeverity.Unknown);
                    }

                    if (regMap.Width[i] + regMap.MapOffset[i] > reg.DataSize)
                    {
                        throw new TICSProException($"Failed to map field {field.Name} to device {device.Name} register map: Field {field.Name} defines a register map location in offset {regMap.MapOffset[i]} and with width {regMap.Width[i]} bits, which exceeds the data width ({reg.DataSize} bits) of register address {HexFormat(regMap.Address[i], 0)} (R{regMap.Address[i]}).", ExceptionSeverity.Unknown);
                    }

                    // A field with several spans in one register lists that register only once.
                    if (!RegistersByField[field].Contains(reg))
                    {
                        RegistersByField[field].Add(reg);
                    }
                    reg.AddLinkedField(field);
                }
            }
        }
        #endregion RegisterMaps_Field_Interface

        #region PageOverhead

        /// <summary>
        /// Builds pageTree from page spans, each tying an address range to a page field and the
        /// value that GetPagePreamble writes into that field before those addresses are accessed.
        /// Stop arrays are used when given, otherwise row counts. Field names are resolved through
        /// device.Fields, so the fields must already exist on the device.
        /// </summary>
        [MemberNotNull(nameof(pageTree))]
        public void AddPagePreambleData(uint[] pageStartAddress, ulong[]? pageRowCount, uint[]? pageStops, string[] pageFields, ulong[] pageVals, bool skipINIValidation = false)
        {
            if (pageStops != null)
            {
                if (!skipINIValidation)
                {
                    ValidatePagePreambleData(pageStartAddress, pageStops, pageFields, pageVals);
                }

                RegisterPageData[] pageStructs = pageStartAddress.Select((_, i) => new RegisterPageData(pageStartAddress[i],
                                                                                                        pageStops[i], 
                                                                                                        device.Fields[pageFields[i]], 
                                                                                                        pageVals[i]))
                                                                 .OrderBy(x => x.StartAddress)
                                                                 .ToArray();
                pageTree = new RegisterSearchTree<RegisterPageData>(pageStructs);
            }
            else if (pageRowCount != null)
            {
                if (!skipINIValidation)
                {
                    ValidatePagePreambleData(pageStartAddress, pageRowCount, pageFields, pageVals);
                }

                RegisterPageData[] pageStructs = pageStartAddress.Select((_, i) => new RegisterPageData(pageStartAddress[i],
                                                                                                        (uint)(pageStartAddress[i] + pageRowCount[i] - 1), 
                                                                                                        device.Fields[pageFields[i]], 
                                                                                                        pageVals[i]))
                                                                 .OrderBy(x => x.StartAddress)
                                                                 .ToArray();
                pageTree = new RegisterSearchTree<RegisterPageData>(pageStructs);
            }
            else
            {
                throw new NullReferenceException("UNREACHABLE");
            }
        }

        /// <summary>
        /// Checks that the four arrays match in length and that each page field exists, with its
        /// page value inside the field's minimum-to-maximum range. Each row count must be between 1
        /// and 2^32, each span must lie inside the structure, and no two spans may share an
        /// address.
        /// </summary>
        public void ValidatePagePreambleData(uint[] pageStartAddress, ulong[] pageRowCount, string[] pageFields, ulong[] pageVals)
        {
            if (pageStartAddress.Length != pageRowCount.Length)
            {
                throw new TICSProException($"ADDRESS and ROWCOUNT lengths are different (ADDRESS: {pageStartAddress.Length}, ROWCOUNT: {pageRowCount.Length}); array lengths must be equal.", ExceptionSeverity.Unknown);
            }

            if (pageStartAddress.Length != pageFields.Length)
            {
                throw new TICSProException($"ADDRESS and PAGEFIELD lengths are different (ADDRESS: {pageStartAddress.Length}, PAGEFIELD: {pageFields.Length}); array lengths must be equal.", ExceptionSeverity.Unknown);
            }

            if (pageStartAddress.Length != pageVals.Length)
            {
                throw new TICSProException($"ADDRESS and PAGEVALUE lengths are different (ADDRESS: {pageStartAddress.Length}, PAGEVALUE: {pageVals.Length}); array lengths must be equal.", ExceptionSeverity.Unknown);
            }

            for (int i = 0; i < pageStartAddress.Length; i++)
            {
                if (!device.Fields.TryGetValue(pageFields[i], out var field))
                {
                    throw new TICSProException($"PAGEFIELD[{i}] = \"{pageFields[i]}\" does not correspond to an existing field name or alias.", ExceptionSeverity.Unknown);
                }

                if (pageVals[i] < field.MinValue || pageVals[i] > field.MaxValue)
                {
                    throw new TICSProException($"PAGEVALUE[{i}] ({pageVals[i]}) is outside of the range defined by PAGEFIELD=\"{pageFields[i]}\" ({field.MinValue} to {field.MaxValue}); PAGEVALUE must be a valid PAGEFIELD value.", ExceptionSeverity.Unknown);
                }

                if (pageRowCount[i] == 0)
                {
                    throw new TICSProException($"ROWCOUNT[{i}]={pageRowCount[i]}; value must be > 0.", ExceptionSeverity.Unknown);
                }

                // 2^32 rows are allowed, so a single span starting at 0 can cover the whole 32-bit
                // range.
                if (pageRowCount[i] > uint.MaxValue + 1UL)
                {
                    throw new TICSProException($"ROWCOUNT[{i}]={pageRowCount[i]}; value must be ≤ 2^32.", ExceptionSeverity.Unknown);
                }

                uint start = pageStartAddress[i];
                uint end   = (uint)(start + pageRowCount[i] - 1);

                // Checking both ends is enough for a validated structure, since it is then one
                // contiguous range from 0.
                if (!ContainsSpan(start, end))
                {
                    throw new TICSProException($"interval (pageStartAddress[{i}]={pageStartAddress[i]}, pageRowCount[{i}]={pageRowCount[i]}) contains an address outside of structural register map definition.", ExceptionSeverity.Unknown);
                }

                // Same four-endpoint overlap test as the display checks.
                for (int j = i + 1; j < pageStartAddress.Length; j++)
                {
                    uint istop = (uint)(pageStartAddress[i] + pageRowCount[i] - 1);
                    uint jstop = (uint)(pageStartAddress[j] + pageRowCount[j] - 1);

                    if (pageStartAddress[i] >= pageStartAddress[j] && pageStartAddress[i] <= jstop)
                    {
                        throw new TICSProException($"ADDRESS[{i}]={pageStartAddress[i]} contains addresses already defined within the span ADDRESS[{j}]={pageStartAddress[j]} and ROWCOUNT[{j}]={pageRowCount[j]} (stop address {jstop}). Page address spans must be unique and non-overlapping.", ExceptionSeverity.Unknown);
                    }
                    if (istop >= pageStartAddress[j] && istop <= jstop)
                    {
                        throw new TICSProException($"ROWCOUNT[{i}]={pageRowCount[i]} (stop address {istop}) contains addresses already defined within the span ADDRESS[{j}]={pageStartAddress[j]} and ROWCOUNT[{j}]={pageRowCount[j]} (stop address {jstop}). Page address spans must be unique and non-overlapping.", ExceptionSeverity.Unknown);
                    }

                    if (pageStartAddress[j] >= pageStartAddress[i] && pageStartAddress[j] <= istop)
                    {
                        throw new TICSProException($"ADDRESS[{j}]={pageStartAddress[j]} contains addresses already defined within the span ADDRESS[{i}]={pageStartAddress[i]} and ROWCOUNT[{i}]={pageRowCount[i]} (stop address {istop}). Page address spans must be unique and non-overlapping.", ExceptionSeverity.Unknown);
                    }
                    if (jstop >= pageStartAddress[i] && jstop <= istop)
                    {
                        throw new TICSProException($"ROWCOUNT[{j}]={pageRowCount[j]} (stop address {jstop}) contains addresses already defined within the span ADDRESS[{i}]={pageStartAddress[i]} and ROWCOUNT[{i}]={pageRowCount[i]} (stop address {istop}). Page address spans must be unique and non-overlapping.", ExceptionSeverity.Unknown);
                    }
                }
            }
        }

        /// <summary>
        /// Stop-based form of the page checks; the start must not exceed the stop, in place of the
        /// row-count limits.
        /// </summary>
        public void ValidatePagePreambleData(uint[] pageStartAddress, uint[] pageStopAddress, string[] pageFields, ulong[] pageVals)
        {
            #region PagePreambleDataSanityChecks
            if (pageStartAddress.Length != pageStopAddress.Length)
            {
                throw new TICSProException($"ADDRESS_START and ADDRESS_STOP lengths are different (ADDRESS_START: {pageStartAddress.Length}, ADDRESS_STOP: {pageStopAddress.Length}); array lengths must be equal.", ExceptionSeverity.Unknown);
            }

            if (pageStartAddress.Length != pageFields.Length)
            {
                throw new TICSProException($"ADDRESS_START and PAGEFIELD lengths are different (ADDRESS_START: {pageStartAddress.Length}, PAGEFIELD: {pageFields.Length}); array lengths must be equal.", ExceptionSeverity.Unknown);
            }

            if (pageStartAddress.Length != pageVals.Length)
            {
                throw new TICSProException($"ADDRESS_START and PAGEVALUE lengths are different (ADDRESS_START: {pageStartAddress.Length}, PAGEVALUE: {pageVals.Length}); array lengths must be equal.", ExceptionSeverity.Unknown);
            }

            for (int i = 0; i < pageStartAddress.Length; i++)
            {
                if (!device.Fields.TryGetValue(pageFields[i], out var field))
                {
                    throw new TICSProException($"PAGEFIELD[{i}] = \"{pageFields[i]}\" does not correspond to an existing field name.", ExceptionSeverity.Unknown);
                }

                if (pageVals[i] < field.MinValue || pageVals[i] > field.MaxValue)
                {
                    throw new TICSProException($"PAGEVALUE[{i}] ({pageVals[i]}) is outside of the range defined by PAGEFIELD=\"{pageFields[i]}\" ({field.MinValue} to {field.MaxValue}); PAGEVALUE must be a valid PAGEFIELD value.", ExceptionSeverity.Unknown);
                }

                if (pageStartAddress[i] > pageStopAddress[i])
                {
                    throw new TICSProException($"ADDRESS_START[{i}]={pageStartAddress[i]} must be ≤ ADDRESS_STOP[{i}]={pageStopAddress[i]}.", ExceptionSeverity.Unknown);
                }

                if (!ContainsSpan(pageStartAddress[i], pageStopAddress[i]))
                {
                    throw new TICSProException($"interval (ADDRESS_START[{i}]={pageStartAddress[i]}, ADDRESS_STOP[{i}]={pageStopAddress[i]}) contains an address outside of structural register map definition.", ExceptionSeverity.Unknown);
                }

                for (int j = i + 1; j < pageStartAddress.Length; j++)
                {
                    if (pageStartAddress[i] >= pageStartAddress[j] && pageStartAddress[i] <= pageStopAddress[j])
                    {
                        throw new TICSProException($"ADDRESS_START[{i}]={pageStartAddress[i]} contains addresses already defined within the span ADDRESS_START[{j}]={pageStartAddress[j]} and ADDRESS_STOP[{j}]={pageStopAddress[j]}. Page address spans must be unique and non-overlapping.", ExceptionSeverity.Unknown);
                    }
                    if (pageStopAddress[i] >= pageStartAddress[j] && pageStopAddress[i] <= pageStopAddress[j])
                    {
                        throw new TICSProException($"ADDRESS_STOP[{i}]={pageStopAddress[i]} contains addresses already defined within the span ADDRESS_START[{j}]={pageStartAddress[j]} and ADDRESS_STOP[{j}]={pageStopAddress[j]}. Page address spans must be unique and non-overlapping.", ExceptionSeverity.Unknown);
                    }

                    if (pageStartAddress[j] >= pageStartAddress[i] && pageStartAddress[j] <= pageStopAddress[i])
                    {
                        throw new TICSProException($"ADDRESS_START[{j}]={pageStartAddress[j]} contains addresses already defined within the span ADDRESS_START[{i}]={pageStartAddress[i]} and ADDRESS_STOP[{i}]={pageStopAddress[i]}. Page address spans must be unique and non-overlapping.", ExceptionSeverity.Unknown);
                    }
                    if (pageStopAddress[j] >= pageStartAddress[i] && pageStopAddress[j] <= pageStopAddress[i])
                    {
                        throw new TICSProException($"ADDRESS_STOP[{j}]={pageStopAddress[j]} contains addresses already defined within the span ADDRESS_START[{i}]={pageStartAddress[i]} and ADDRESS_STOP[{i}]={pageStopAddress[i]}. Page address spans must be unique and non-overlapping.", ExceptionSeverity.Unknown);
                    }
                }
            }
            #endregion PagePreambleDataSanityChecks
        }
        #endregion PageOverhead

        #region Maths

        /// <summary>
        /// True only if both endpoints are structural addresses; the addresses between them are not
        /// checked one by one.
        /// </summary>
        public bool ContainsSpan(uint start, uint end)
        {
            return structureTree.SearchTree(start) != null && structureTree.SearchTree(end) != null;
        }

        #endregion Maths

        #region BackendRegisterIORoutines

        #region Pages

        /// <summary>
        /// Reports a page switch when the address lies in a page span and either the page state is
        /// uncertain or the page field's cached value differs from the span's value. With the field
        /// at 1 and the span needing 2, a preamble is needed; at 2 with a certain state, it is not.
        /// </summary>
        private bool TryGetNewPage(uint address, [NotNullWhen(true)] out RegisterPageData? data)
        {
            data = pageTree?.SearchTree(address);
            return data != null && (IsPageStateUncertain || data.PageField.Value != data.PageFieldValue);
        }

        /// <summary>
        /// Returns the registers and values that select data's page, and clears
        /// IsPageStateUncertain. With doSync, the field value is set, written into the cache and
        /// propagated to overlapping fields, and each page register's XOR records which bits
        /// changed. Without doSync, the cache and the field stay untouched and new register values
        /// are computed locally.
        /// </summary>
        private (uint[], ulong[]) GetPagePreamble(RegisterPageData data, bool doSync = true)
        {
            IsPageStateUncertain = false;
            if (doSync)
            {
                uint[] addrs = data.PageField.RegisterMapping.Address;
                ulong[] origVals = new ulong[addrs.Length];
                for (int i = 0; i < addrs.Length; i++)
                {
                    origVals[i] = Registers[addrs[i]].Data;
                }

                // The original values were saved first, so the XOR below compares the register
                // contents before and after the broadcast.
                data.PageField.Value = data.PageFieldValue;
                BroadcastFieldValueToRegisters(data.PageField, true);

                ulong[] newVals = new ulong[addrs.Length];
                for (int i = 0; i < addrs.Length; i++)
                {
                    var r = Registers[addrs[i]];
                    r.XOR = r.Data ^ origVals[i];
                    newVals[i] = r.Data;
                }

                // Returns the mapping's own address array, with one entry per span.
                return (addrs, newVals);
            }

            var map = data.PageField.RegisterMapping;
            // Keyed by address, so several spans in one register accumulate into a single value
            // that starts from the cached data.
            Dictionary<uint, ulong> newRegVals = new Dictionary<uint, ulong>();
            for (int i = 0; i < map.Address.Length; i++)
            {
                if (!newRegVals.TryGetValue(map.Address[i], out var val))
                {
                    val = Registers[map.Address[i]].Data;
                }

                // Uses the same shift-direction rule as BroadcastFieldValueToRegisters, applied to
                // the page value instead of the field value.
                if (map.FieldOffset[i] >= map.MapOffset[i])
                {
                    val = (val & ~map.MapMask[i]) | (((data.PageFieldValue >> (map.FieldOffset[i] - map.MapOffset[i])) & map.MapMask[i]));
                }
                else
                {
                    val = (val & ~map.MapMask[i]) | (((data.PageFieldValue << (map.MapOffset[i] - map.FieldOffset[i])) & map.MapMask[i]));
                }

                newRegVals[map.Address[i]] = val;
            }

            List<uint>  outAddrs = new List<uint>();
            List<ulong> outVals  = new List<ulong>();
            // Emits each address once, in first-appearance order, by removing it from the
            // dictionary after use; Address {5,5,6} yields {5,6}.
            foreach (var addr in map.Address)
            {
                if (newRegVals.TryGetValue(addr, out var val))
                {
                    outAddrs.Add(addr);
                    outVals.Add(val);
                    newRegVals.Remove(addr);
                }
            }

            return (outAddrs.ToArray(), outVals.ToArray());
        }

        #endregion Pages

        #region Broadcast
        /// <summary>
        /// Writes the field's value into every mapped register span, replacing only the bits in
        /// MapMask. When FieldOffset &gt;= MapOffset the value shifts right, otherwise left.
        /// FieldOffset 4, MapOffset 0 and mask 0x0F put 0xA, bits 4-7 of 0xAB, into the low nibble;
        /// FieldOffset 0, MapOffset 8 and mask 0xF00 put 0x5 at 0x500. With syncOverlaps, other
        /// fields sharing those registers are then recomputed.
        /// </summary>
        private void BroadcastFieldValueToRegisters(IMappedField sourceField, bool syncOverlaps = false)
        {
            var map = sourceField.RegisterMapping;

            for (int i = 0; i < map.Address.Length; i++)
            {
                Register reg = Registers[map.Address[i]];

                if (map.FieldOffset[i] >= map.MapOffset[i])
                {
                    reg.Data = (reg.Data & ~map.MapMask[i]) | (((sourceField.Value >> (map.FieldOffset[i] - map.MapOffset[i])) & map.MapMask[i]));
                }
                else
                {
                    reg.Data = (reg.Data & ~map.MapMask[i]) | (((sourceField.Value << (map.MapOffset[i] - map.FieldOffset[i])) & map.MapMask[i]));
                }
            }

            if (syncOverlaps)
            {
                // RegistersByField must contain sourceField, so the field has to be mapped first.
                // Each affected field is refreshed once, without further overlap sync.
                var overlap = RegistersByField[sourceField]
                .SelectMany(x => x.GetAffectedFields(sourceField))
                .Distinct();

                foreach (var field in overlap)
                {
                    BroadcastRegisterValuesToField(field);
                }
            }
        }

        /// <summary>
        /// Inverse of BroadcastFieldValueToRegisters: it masks each span's bits out of its register
        /// and shifts them to the field position. All spans are OR-ed into a value that replaces
        /// the field's value. Reversing the earlier example, 0xA in the low nibble with FieldOffset
        /// 4 contributes 0xA0. Field bits covered by no span become 0.
        /// </summary>
        private void BroadcastRegisterValuesToField(IMappedField targetField, bool syncOverlaps = false)
        {
            var map = targetField.RegisterMapping;

            ulong newFieldVal = 0;
            for (int i = 0; i < map.Address.Length; i++)
            {
                Register reg = Registers[map.Address[i]];

                if (map.FieldOffset[i] > map.MapOffset[i])
                {
                    newFieldVal |= (reg.Data & map.MapMask[i]) << (map.FieldOffset[i] - map.MapOffset[i]);
                }
                else
                {
                    newFieldVal |= (reg.Data & map.MapMask[i]) >> (map.MapOffset[i] - map.FieldOffset[i]);
                }
            }
            targetField.Value = newFieldVal;

            if (syncOverlaps)
            {
                var overlap = RegistersByField[targetField]
                .SelectMany(x => x.GetAffectedFields(targetField))
                .Distinct();

                foreach (var field in overlap)
                {
                    BroadcastRegisterValuesToField(field);
                }
            }
        }

        /// <summary>
        /// The set ensures that a field linked to several changed registers is recomputed only
        /// once.
        /// </summary>
        private void BroadcastRegistersToFields(IEnumerable<Register> regs)
        {
            HashSet<IMappedField> set = new HashSet<IMappedField>();
            foreach (var reg in regs)
            {
                foreach (var field in reg.GetAffectedFields())
                {
                    if (set.Add(field))
                    {
                        BroadcastRegisterValuesToField(field);
                    }
                }
            }
        }

        /// <summary>
        /// Single-register form: every field linked to reg is recomputed.
        /// </summary>
        private void BroadcastRegistersToFields(Register reg)
        {
            foreach (var field in reg.GetAffectedFields())
            {
                BroadcastRegisterValuesToField(field);
            }   
        }
        #endregion Broadcast

        #region Logging

        /// <summary>
        /// bits is a hex digit count used for left zero padding, so (0x1F, 4) gives 0x001F; 0 means
        /// no padding.
        /// </summary>
        private static string HexFormat(ulong val, uint bits = 0)
        {
            return bits == 0 ? $"0x{val:X}" : $"0x{$"{val:X}".PadLeft((int)bits, '0')}";
        }

        /// <summary>
        /// Builds log lines for non-synced I/O without touching the cache. Processed entries are
        /// logged as done and the rest as interrupted. In simulation the cached value is logged
        /// instead of the message data.
        /// </summary>
        private List<string> LogIO(RegisterIOMessage msg)
        {
            var  IsWrite = msg.Command == MessageCommand.PROTOCOL_WRITE;
            var  verb    = IsWrite ? "Wrote " : "Read back ";
            // The device name is included only when the active profile has more than one device.
            var  devName = StateMachine.ActiveProfile?.DeviceCount > 1 ? $"{device.Name} " : string.Empty;
            var  isSim   = device.IOConfigs[device.ActiveIOConfig].InterfaceType == "Simulation";
            var  simStr  = isSim ? "(Simulation) " : string.Empty;
            var name     = simStr + verb + devName + "register ";

            List<string> logMessages = new List<string>();

            for (int i = 0; i < msg.Processed; i++)
            {
                var data = isSim && Registers.TryGetValue(msg.Address[i], out var reg) ? reg.Data : msg.Data[i];

                // Hex digits are rounded up from the width: 16 bits give (16+3)>>2 = 4 digits, 12
                // bits give 3 and 1 bit gives 1. Non-structural addresses are not padded.
                int dataHexDigits = TryGetDataSize(msg.Address[i], out var dataSize) ? (int)(dataSize+3) >> 2 : 0;
                logMessages.Add($"{name}R{msg.Address[i]} ({HexFormat(msg.Address[i])}) as {HexFormat(data, (uint)dataHexDigits)}. Direct I/O (non-synchronized).");
            }

            if (msg.Processed == msg.Address.Length)
            {
                return logMessages;
            }

            verb     = IsWrite ? "Failed to write " : "Failed to read back ";
            name     = simStr + verb + devName + "register ";

            for (uint i = msg.Processed; i < msg.Address.Length; i++)
            {
                logMessages.Add($"{name}R{msg.Address[i]} ({HexFormat(msg.Address[i])}): Transaction interrupted.");
            }

            return logMessages;
        }

        /// <summary>
        /// Logs a synced transaction and applies its results to the cache. For reads, each
        /// processed cached register takes the read value, which is also written back into
        /// msg.Data; in simulation the cached value is kept and copied into msg.Data instead.
        /// Interrupted writes clear the register's XORs, and an interrupted transaction on a paged
        /// map makes the page state uncertain.
        /// </summary>
        private List<string> SyncAndLogIO(RegisterIOMessage msg)
        {
            var IsWrite        = msg.Command == MessageCommand.PROTOCOL_WRITE;
            var isBroadcast    = StateMachine.ActiveProfile?.DeviceCount > 1;
            var verb           = IsWrite ? "Wrote "                 : "Read back ";
            var devName        = isBroadcast                        ? $"{device.Name} " : string.Empty;
            var isSim          = device.IOConfigs[device.ActiveIOConfig].InterfaceType == "Simulation";
            var simStr         = isSim ? "(Simulation) " : string.Empty;
            var name           = simStr + verb + devName + "register ";

            List<string> logMessages = new List<string>();

            for (int i = 0; i < msg.Processed; i++)
            {
                if (Registers.TryGetValue(msg.Address[i], out var reg))
                {
                    ulong data = isSim ? reg.Data : msg.Data[i];
                    logMessages.Add(name + reg.GetIOString(data, IsWrite));
                    if (!IsWrite)
                    {
                        reg.Data = msg.Data[i] = data;
                    }
                }
                else
                {
                    var addr = msg.Address[i];
                    var data = msg.Data[i];

                    int dataHexDigits = TryGetDataSize(addr, out var dataSize) ? (int)(dataSize + 3) >> 2 : 0;
                    logMessages.Add($"{name}R{msg.Address[i]} ({HexFormat(addr)}) as {HexFormat(data, (uint)dataHexDigits)}. XOR unknown (non-synchronized registers).");
                }
            }

            if (msg.Processed == msg.Address.Length)
            {
                return logMessages;
            }

            verb     = IsWrite ? "Failed to write " : "Failed to read back ";
            name     = simStr + verb + devName + "register ";

            // Entries from Processed onward were never completed by the device.
            for (uint i = msg.Processed; i < msg.Address.Length; i++)
            {
                var addr = msg.Address[i];
                int addrHexDigits;
                if (Registers.TryGetValue(addr, out var reg))
                {
                    addrHexDigits = reg.AddrSizeHex;
                    if (IsWrite)
                    {
                        reg.ClearXORs();
                    }
                }
                else
                {
                    addrHexDigits = 0;
                }
                logMessages.Add($"{name}R{addr} ({HexFormat(addr, (uint)addrHexDigits)}): Transaction interrupted.");
            }

            // An interrupted batch can leave the device's page selection unknown, so the next
            // paged access resends its page select.
            if (pageTree != null)
            {
                IsPageStateUncertain = true;
            }

            return logMessages;
        }

        #endregion Logging

        #region RegisterIOCore

        /// <summary>
        /// Sends the batch as one write message through IOController and logs it, synced or not.
        /// Returns whether the output status was OK; otherwise the error and the number of
        /// unprocessed transactions are added to the log.
        /// </summary>
        private bool EnqueueWrite(uint[] address, ulong[] data, bool doSync = true)
        {
            var (msgOut, msgIn) = IOController.EnqueueRegisterIOMessage(address, data, MessageCommand.PROTOCOL_WRITE, device);

            var logMessages = doSync ? SyncAndLogIO(msgIn) : LogIO(msgIn);

            bool eval = msgOut.Status == ReturnStatus.OK;

            if (!eval)
            {
                logMessages.Add($"Register I/O was interrupted with the following error:\r\n" +
                                $"\t{msgOut.Message}\r\n" +
                                $"Previous {msgIn.Address.Length - msgIn.Processed} register transactions must be reviewed.");
            }

            ActivityLog.LogMessage(logMessages, eval ? LogLevel.Warning : LogLevel.Error);

            return eval;
        }


        /// <summary>
        /// Read counterpart of EnqueueWrite, sending zeroed data slots. The returned array is a
        /// copy of the incoming message's data, taken after a synced SyncAndLogIO may have replaced
        /// read values with cached ones in simulation.
        /// </summary>
        private (bool, ulong[]) EnqueueRead(uint[] address, bool doSync = true)
        {
            var (msgOut, msgIn) = IOController.EnqueueRegisterIOMessage(address, new ulong[address.Length], MessageCommand.PROTOCOL_READ, device);

            var logMessages = doSync ? SyncAndLogIO(msgIn) : LogIO(msgIn);

            bool eval = msgOut.Status == ReturnStatus.OK;

            if (!eval)
            {
                logMessages.Add($"Register I/O was interrupted with the following error:\r\n" +
                                $"\t{msgOut.Message}\r\n" +
                                $"Previous {msgIn.Address.Length - msgIn.Processed} register transactions must be reviewed.");
            }

            ActivityLog.LogMessage(logMessages, eval ? LogLevel.Warning : LogLevel.Error);

            return (eval, msgIn.Data.ToArray());
        }

        #region Writes
        /// <summary>
        /// Writes one value, preceded in the same message by any page-select registers it needs.
        /// The register's XOR records the bits that change against the cache; with doSync the cache
        /// takes the new value and linked fields are refreshed. Without sync the page field's
        /// cached value was not changed, so the page state is marked uncertain afterwards.
        /// </summary>
        private void DoWrite(uint address, ulong data, bool doSync = true)
        {
            // The using declaration releases _lock when the method returns.
            using var releaser = _lock.Lock();
            IsRegMapLocked = true;
            List<uint>  addrs = new List<uint>();
            List<ulong> datas = new List<ulong>();

            if (TryGetNewPage(address, out var pagePreamble))
            {
                var (addrs2, datas2) = GetPagePreamble(pagePreamble, doSync);
                addrs.AddRange(addrs2);
                datas.AddRange(datas2);
            }

            if (Registers.TryGetValue(address, out var reg))
            {
                reg.XOR = (data & reg.Mask) ^ reg.Data;
                if (doSync)
                {
                    reg.Data = data;
                }

                BroadcastRegistersToFields(reg);
            }

            addrs.Add(address);
            datas.Add(data);
            EnqueueWrite(addrs.ToArray(), datas.ToArray(), doSync);
            if (!doSync)
            {
                IsPageStateUncertain = true;
            }
            IsRegMapLocked = false;
        }

        /// <summary>
        /// Resends the cached value of a cached register; the Registers indexer throws for an
        /// address that is only structural.
        /// </summary>
        private void DoWrite(uint address, bool doSync = true)
        {
            using var releaser = _lock.Lock();
            IsRegMapLocked = true;
            List<uint>  addrs = new List<uint>();
            List<ulong> datas = new List<ulong>();

            if (TryGetNewPage(address, out var pagePreamble))
            {
                var (addrs2, datas2) = GetPagePreamble(pagePreamble, doSync);
                addrs.AddRange(addrs2);
                datas.AddRange(datas2);
            }

            addrs.Add(address);
            datas.Add(Registers[address].Data);
            EnqueueWrite(addrs.ToArray(), datas.ToArray(), doSync);
            if (!doSync)
            {
                IsPageStateUncertain = true;
            }
            IsRegMapLocked = false;
        }

        /// <summary>
        /// Batch form: a page select is inserted before each address that needs one, and cached
        /// values are masked to the register width before sending. All changed registers are
        /// propagated to fields once, at the end. Address-value pairs come from Zip, which stops at
        /// the shorter sequence.
        /// </summary>
        private void DoWrite(IEnumerable<uint> addresses, IEnumerable<ulong> datas, bool doSync = true)
        {
            using var releaser = _lock.Lock();
            IsRegMapLocked = true;
            List<uint>  addrs = new List<uint>();
            List<ulong> data  = new List<ulong>();

            HashSet<Register> changedRegs = new HashSet<Register>();
            foreach (var (address, value) in addresses.Zip(datas))
            {
                if (TryGetNewPage(address, out var pagePreamble))
                {
                    var (addr2, data2) = GetPagePreamble(pagePreamble, doSync);
                    addrs.AddRange(addr2);
                    data.AddRange(data2);
                }
                addrs.Add(address);
                if (Registers.TryGetValue(address, out var reg))
                {
                    reg.XOR = (value & reg.Mask) ^ reg.Data;
                    if (doSync)
                    {
                        reg.Data = value;
                        changedRegs.Add(reg);
                    }
                    // Only cached registers are masked; other structural addresses are sent as
                    // given.
                    data.Add(value & reg.Mask);
                }
                else
                {
                    data.Add(value);
                }
            }

            if (doSync)
            {
                BroadcastRegistersToFields(changedRegs);
            }

            EnqueueWrite(addrs.ToArray(), data.ToArray(), doSync);
            if (!doSync)
            {
                IsPageStateUncertain = true;
            }
            IsRegMapLocked = false;
        }

        /// <summary>
        /// Resends the cached values of the given cached addresses in order, with page selects
        /// inserted where needed.
        /// </summary>
        private void DoWrite(IEnumerable<uint> addresses, bool doSync = true)
        {
            using var releaser = _lock.Lock();
            IsRegMapLocked = true;
            List<uint>  addrs = new List<uint>();
            List<ulong> data  = new List<ulong>();

            foreach (var address in addresses)
            {
                if (TryGetNewPage(address, out var pagePreamble))
                {
                    var (addr2, data2) = GetPagePreamble(pagePreamble, doSync);
                    addrs.AddRange(addr2);
                    data.AddRange(data2);
                }
                addrs.Add(address);
                data.Add(Registers[address].Data);
            }

            EnqueueWrite(addrs.ToArray(), data.ToArray(), doSync);
            if (!doSync)
            {
                IsPageStateUncertain = true;
            }
            IsRegMapLocked = false;
        }

        /// <summary>
        /// With doSync, first pushes the field's value into the cache and overlapping fields. Then
        /// each distinct register the field maps to is sent once with its cached value, in mapping
        /// order.
        /// </summary>
        private void DoWrite(IMappedField field, bool doSync = true)
        {
            using var releaser = _lock.Lock();
            IsRegMapLocked = true;
            if (doSync)
            {
                BroadcastFieldValueToRegisters(field, true);
            }

            List<uint>  addrs = new List<uint>();
            List<ulong> data  = new List<ulong>();

            HashSet<uint> addrsSet = new HashSet<uint>();
            foreach (var addr in field.RegisterMapping.Address)
            {
                if (addrsSet.Add(addr))
                {
                    if (TryGetNewPage(addr, out var pagePreamble))
                    {
                        var (addr2, data2) = GetPagePreamble(pagePreamble, doSync);
                        addrs.AddRange(addr2);
                        data.AddRange(data2);
                    }
                    addrs.Add(addr);
                    data.Add(Registers[addr].Data);
                }
            }

            EnqueueWrite(addrs.ToArray(), data.ToArray(), doSync);
            if (!doSync)
            {
                IsPageStateUncertain = true;
            }
            IsRegMapLocked = false;
        }

        /// <summary>
        /// Writes parsed import lines, always synced. The page state is forced uncertain first, so
        /// the first paged address sends its page select. Each line replaces only the bits in its
        /// LineMask and keeps the rest of the cached value: cache 0xF0F0, mask 0x00FF and data
        /// 0x1234 give 0xF034 for a 16-bit register.
        /// </summary>
        private void DoWrite(IEnumerable<IInputLine> lines)
        {
            using var releaser = _lock.Lock(); 
            IsRegMapLocked = true;
            IsPageStateUncertain = true;

            List<uint>  addrs = new List<uint>();
            List<ulong> data  = new List<ulong>();

            HashSet<Register> changedRegs = new HashSet<Register>();
            foreach (var line in lines)
            {
                if (TryGetNewPage(line.Address, out var pagePreamble))
                {
                    var (addr2, data2) = GetPagePreamble(pagePreamble);
                    addrs.AddRange(addr2);
                    data.AddRange(data2);
                }
                addrs.Add(line.Address);

                ulong value = line.Data & line.LineMask;
                if (Registers.TryGetValue(line.Address, out var reg))
                {
                    changedRegs.Add(reg);
                    ulong newData = (value | (reg.Data & ~line.LineMask)) & reg.Mask;
                    reg.Data = newData;
                    data.Add(newData);
                }
                else if (TryGetDataSize(line.Address, out var dataSize))
                {
                    // Structural-only addresses are masked to their width. The 64-bit case is
                    // handled separately because 1UL << 64 shifts by 0 in C#.
                    ulong mask = dataSize >= 64 ? ulong.MaxValue : ((1UL << (int)dataSize) - 1);
                    data.Add(value & mask);
                }
            }

            BroadcastRegistersToFields(changedRegs);
            EnqueueWrite(addrs.ToArray(), data.ToArray());
            IsRegMapLocked = false;
        }
        #endregion Writes

        #region Reads
        /// <summary>
        /// Reads one register, writing its page select first when needed. The page write goes
        /// through EnqueueWrite because _lock is already held. Linked fields are refreshed only
        /// when the read succeeded and syncing is on.
        /// </summary>
        private ulong DoRead(uint address, bool doSync = true)
        {
            using var releaser = _lock.Lock();
            IsRegMapLocked = true;
            if (TryGetNewPage(address, out var pagePreamble))
            {
                var (addrs, data) = GetPagePreamble(pagePreamble, doSync);
                EnqueueWrite(addrs, data, doSync);
            }
            var (eval, retval) = EnqueueRead(new uint[] {address}, doSync);
            if (eval && doSync && Registers.TryGetValue(address, out var reg))
            {
                BroadcastRegistersToFields(reg);
            }
            IsRegMapLocked = false;
            return retval[0];
        }

        /// <summary>
        /// Reads a list in chunks split at page changes: addresses are gathered until one needs a
        /// new page, the gathered ones are read, the page select is written, and gathering resumes.
        /// For A and B in page 1 and C in page 2, the calls are page-1 select, read A and B, page-2
        /// select, read C. Any failure stops the loop, so the result can hold fewer values than
        /// requested.
        /// </summary>
        private ulong[] DoRead(IEnumerable<uint> addresses, bool doSync = true)
        {
            using var releaser = _lock.Lock();
            IsRegMapLocked = true;
            List<ulong>         data = new List<ulong>();
            List<uint>          addrs = new List<uint>();
            HashSet<Register>   changedRegs = new HashSet<Register>();
            bool                eval = false;

            foreach (var address in addresses)
            {
                if (TryGetNewPage(address, out var pagePreamble))
                {
                    if (addrs.Count > 0)
                    {
                        (eval, var dataRet) = EnqueueRead(addrs.ToArray(), doSync);

                        if (!eval)
                        {
                            break;
                        }

                        data.AddRange(dataRet);

                        if (doSync)
                        {
                            BroadcastRegistersToFields(changedRegs);
                            changedRegs.Clear();
                        }

                        addrs.Clear();
                    }

                    var (addresses2, data2) = GetPagePreamble(pagePreamble, doSync);
                    eval = EnqueueWrite(addresses2, data2, doSync);

                    if (!eval)
                    {
                        break;
                    }
                }

                // Marks the batch as ready, so the final read runs even when no page write
                // occurred; an empty input leaves eval false and returns an empty array.
                eval = true;
                addrs.Add(address);
                if (doSync && Registers.TryGetValue(address, out var reg))
                {
                    changedRegs.Add(reg);
                }
            }

            if (eval && addrs.Count > 0)
            {
                (eval, var retval) = EnqueueRead(addrs.ToArray(), doSync);
                if (eval)
                {
                    data.AddRange(retval);
                }
                if (doSync)
                {
                    BroadcastRegistersToFields(changedRegs);
                }
            }

            if (!doSync)
            {
                IsPageStateUncertain = true;
            }
            IsRegMapLocked = false;
            return data.ToArray();
        }

        /// <summary>
        /// Same page-chunked read as the address-list form, over the field's distinct addresses.
        /// The field and its overlaps are refreshed once at the end, only when syncing and the last
        /// step succeeded.
        /// </summary>
        private ulong[] DoRead(IMappedField field, bool doSync = true)
        {
            using var releaser = _lock.Lock();
            IsRegMapLocked = true;
            List<uint> addrs = new List<uint>();
            List<ulong> data = new List<ulong>();

            HashSet<uint> addrsSet = new HashSet<uint>();
            bool eval = false;
            foreach (var addr in field.RegisterMapping.Address)
            {
                if (addrsSet.Add(addr))
                {
                    if (TryGetNewPage(addr, out var pagePreamble))
                    {
                        if (addrs.Count > 0)
                        {
                            (eval, var dataRet) = EnqueueRead(addrs.ToArray(), doSync);

                            if (!eval)
                            {
                                break;
                            }

                            data.AddRange(dataRet);
                            addrs.Clear();
                        }

                        var (addr2, data2) = GetPagePreamble(pagePreamble, doSync);
                        eval = EnqueueWrite(addr2, data2, doSync);

                        if (!eval)
                        {
                            break;
                        }
                    }

                    eval = true;
                    addrs.Add(addr);
                }
            }

            if (eval && addrs.Count > 0)
            {
                (eval, var retval) = EnqueueRead(addrs.ToArray(), doSync);
                if (eval)
                {
                    data.AddRange(retval);
                }
            }

            if (!doSync)
            {
                IsPageStateUncertain = true;
            }
            else if (eval)
            {
                BroadcastRegisterValuesToField(field, true);
            }

            IsRegMapLocked = false;
            return data.ToArray();
        }
        #endregion Reads
        #endregion RegisterIOCore

        #endregion BackendRegisterIORoutines

        #region RegisterIOInterface

        /// <summary>
        /// Only fields whose Device is this map's device may be written.
        /// </summary>
        public void WriteFieldValue(IMappedField field)
        {
            if (field.Device != device)
            {
                throw new TICSProException($"Failed to write field value: {field.Name} is not mapped in device {device.Name} register map.", ExceptionSeverity.Unknown);
            }

            DoWrite(field, true);
        }

        /// <summary>
        /// Reads the field's registers and returns the refreshed field value. Throws when the
        /// readback hook reports readback disabled and the user declines to enable it.
        /// </summary>
        public ulong ReadFieldValue(IMappedField field)
        {
            if (field.Device != device)
            {
                throw new TICSProException($"Failed to read field value: {field.Name} is not mapped in device {device.Name} register map.", ExceptionSeverity.Unknown);
            }

            if (CheckAndEnableReadbackRefusedByUser())
            {
                throw new TICSProException($"Failed to read field \"{field.Name}\": readback not enabled, and user did not enable readback when prompted.", ExceptionSeverity.Unknown);
            }

            DoRead(field, true);

            return field.Value;
        }

        /// <summary>
        /// Any structural address is accepted, even one without a cached Register; such a value is
        /// sent but not cached.
        /// </summary>
        public void WriteRegister(uint address, ulong data)
        {
            if (!Contains(address, true))
            {
                throw new ArgumentOutOfRangeException($"Failed to write register: R{address} (0x{address:X}) not present in device {device.Name} structural register map.");
            }

            DoWrite(address, data, true);
        }

        /// <summary>
        /// Requires a cached address, since the value sent is the cached one.
        /// </summary>
        public void WriteRegister(uint address)
        {
            if (!Contains(address, false))
            {
                throw new ArgumentOutOfRangeException($"Failed to write register: R{address} (0x{address:X}) not present in device {device.Name} register map cache.");
            }

            DoWrite(address, true);
        }

        /// <summary>
        /// Every address is checked before anything is sent, so a single bad address means nothing
        /// is sent.
        /// </summary>
        public void WriteManyRegisters(IReadOnlyCollection<uint> addresses, IReadOnlyCollection<ulong> datas)
        {
            if (addresses.Count != datas.Count)
            {
                throw new ArgumentException($"Failed to write registers: addresses and datas counts are different (addresses: {addresses.Count}, datas: {datas.Count}).");
            }

            foreach (var address in addresses)
            {
                if (!Contains(address, true))
                {
                    throw new ArgumentOutOfRangeException($"Failed to write registers: R{address} (0x{address:X}) not present in device {device.Name} structural register map.");
                }
            }

            DoWrite(addresses, datas, true);
        }

        public void WriteManyRegisters(IReadOnlyCollection<uint> addresses)
        {
            foreach (var address in addresses)
            {
                if (!Contains(address, false))
                {
                    throw new ArgumentOutOfRangeException($"Failed to write registers: R{address} (0x{address:X}) not present in device {device.Name} register map cache.");
                }
            }

            DoWrite(addresses, true);
        }

        /// <summary>
        /// Forcing the page state uncertain makes the first paged address resend its page select. A
        /// hook may supply the address order; if it returns anything other than a uint array, the
        /// display order is used.
        /// </summary>
        public void WriteAllRegisters()
        {
            SetUncertainPageState();
            DoWrite(IronPythonManager.Hook(device, IPyHooks.Order_WriteAllRegisters) as uint[] ?? AllDisplayAddressesInOrder, true);
        }
        
        /// <summary>
        /// Returns true only when the CheckReadback hook returns false and the EnableReadback hook
        /// also returns false. Any other result, including a non-bool, lets the read go ahead.
        /// </summary>
        private bool CheckAndEnableReadbackRefusedByUser()
        {
            if (IronPythonManager.Hook(device, IPyHooks.CheckReadback) is bool isReadbackEnabled && !isReadbackEnabled)
            {
                if (IronPythonManager.Hook(device, IPyHooks.EnableReadback) is bool didUserEnable && !didUserEnable)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the structural check, then the readback check, then a synced single read.
        /// </summary>
        public ulong ReadRegister(uint address)
        {
            if (!Contains(address, true))
            {
                throw new ArgumentOutOfRangeException($"Failed to read register R{address} (0x{address:X}): not present in device {device.Name} structural register map.");
            }

            if (CheckAndEnableReadbackRefusedByUser())
            {
                throw new OperationCanceledException($"Failed to read register R{address} (0x{address:X}): readback not enabled, and user did not enable readback when prompted.");
            }

            return DoRead(address, true);
        }

        public ulong[] ReadManyRegisters(IReadOnlyCollection<uint> addresses)
        {
            foreach (var address in addresses)
            {
                if (!Contains(address, true))
                {
                    throw new ArgumentOutOfRangeException($"Failed to read registers: R{address} (0x{address:X}) not present in device {device.Name} structural register map.");
                }
            }

            if (CheckAndEnableReadbackRefusedByUser())
            {
                throw new OperationCanceledException("Failed to read registers: readback not enabled, and user did not enable readback when prompted.");
            }

            return DoRead(addresses, true);
        }

        /// <summary>
        /// Takes the hook order or the display order, then validates every address and checks
        /// readback. After resetting the page state, it reads a copy of the list and returns that
        /// copy alongside the values. On failure the value array can be shorter than the address
        /// array.
        /// </summary>
        public (uint[], ulong[]) ReadAllRegisters()
        {
            var addresses = IronPythonManager.Hook(device, IPyHooks.Order_ReadAllRegisters) as uint[] ?? AllDisplayAddressesInOrder;
            foreach (var address in addresses)
            {
                if (!Contains(address, true))
                {
                    throw new ArgumentOutOfRangeException($"Failed to read registers: R{address} (0x{address:X}) not present in device {device.Name} structural register map.");
                }
            }

            if (CheckAndEnableReadbackRefusedByUser())
            {
                throw new OperationCanceledException("Failed to read all registers: readback not enabled, and user did not enable readback when prompted.");
            }

            SetUncertainPageState();
            uint[] addrs = new uint[addresses.Length];
            addresses.CopyTo(addrs, 0);

            var data = DoRead(addrs, true);
            return (addrs, data);
        }

        /// <summary>
        /// Cache lookup only; no I/O takes place.
        /// </summary>
        public ulong GetRegister(uint address)
        {
            if (!Contains(address, out var retval))
            {
                throw new ArgumentOutOfRangeException($"Failed to get register: R{address} (0x{address:X}) not present in device {device.Name} register map cache.");
            }
            return retval.Value;
        }

        /// <summary>
        /// Reads from the cache only, after checking that every address is cached.
        /// </summary>
        public ulong[] GetManyRegisters(IReadOnlyCollection<uint> addresses)
        {
            foreach (var address in addresses)
            {
                if (!Contains(address, false))
                {
                    throw new ArgumentOutOfRangeException($"Failed to get registers: R{address} (0x{address:X}) not present in device {device.Name} register map cache.");
                }
            }

            return addresses.Select(a => Registers[a].Data).ToArray();
        }

        /// <summary>
        /// The address array is a copy, so callers that change it do not alter
        /// AllDisplayAddressesInOrder.
        /// </summary>
        public (uint[], ulong[]) GetAllRegisters()
        {
            uint[] addrs = new uint[AllDisplayAddressesInOrder.Length];
            AllDisplayAddressesInOrder.CopyTo(addrs, 0);

            var data = addrs.Select(a => Registers[a].Data).ToArray();
            return (addrs, data);
        }

        /// <summary>
        /// Has no effect on maps without page spans.
        /// </summary>
        public void SetUncertainPageState()
        {
            if (pageTree != null)
            {
                IsPageStateUncertain = true;
            }
        }

        /// <summary>
        /// Returns two sets: cached addresses that were not supplied, and supplied addresses that
        /// are not cached. With write, all pairs are sent through the synced batch write, and a
        /// repeated address also lands in the second set because it was already removed. Without
        /// write, only the cache is updated, linked fields are refreshed under the lock, and the
        /// page state is marked uncertain.
        /// </summary>
        public (HashSet<uint>, HashSet<uint>) ImportRegisters(ICollection<uint> addresses, ICollection<ulong> datas, bool write = false)
        {
            HashSet<uint> regErrors = new HashSet<uint>();
            HashSet<uint> absents   = new HashSet<uint>(Registers.Keys);
            HashSet<Register> changedRegs = new HashSet<Register>();

            if (write)
            {
                foreach (var addr in addresses)
                {
                    if (!absents.Remove(addr))
                    {
                        regErrors.Add(addr);
                    }
                }
                DoWrite(addresses, datas);
                return (absents, regErrors);
            }

            foreach (var (addr, data) in addresses.Zip(datas))
            {
                if (Registers.TryGetValue(addr, out var reg))
                {
                    reg.Data = data;
                    changedRegs.Add(reg);
                    absents.Remove(addr);
                }
                else
                {
                    regErrors.Add(addr);
                }
            }
            using (_lock.Lock())
            {
                IsRegMapLocked = true;
                BroadcastRegistersToFields(changedRegs);
                IsRegMapLocked = false;
            }
            IsPageStateUncertain = true;

            return (absents, regErrors);
        }

        /// <summary>
        /// Does the same bookkeeping for parsed lines, but as text. Missing cached addresses become
        /// "R&lt;n&gt;" strings sorted as text, so R10 precedes R2. Unknown or repeated line
        /// addresses are reported by their hex string, and then all lines are written.
        /// </summary>
        internal (List<string> absents, List<string> errors) ImportRegisters(IEnumerable<IInputLine> lines)
        {
            List<string> regErrors  = new List<string>();
            HashSet<uint> absents   = new HashSet<uint>(Registers.Keys);


            foreach (var line in lines)
            {
                if (!absents.Remove(line.Address))
                {
                    regErrors.Add(line.HexAddressString);
                }
            }

            DoWrite(lines);

            var missed = absents.Select(x => $"R{x}").ToList();
            missed.Sort();

            return (missed, regErrors);
        }

        /// <summary>
        /// Writes a ':' header line with the device name, one export line per register in hook or
        /// display order, and a blank line. ProcessInputLinesTP2 skips ':' lines when such text is
        /// read back. The indexer throws if the hook returns an uncached address.
        /// </summary>
        public void ExportRegisters(StringBuilder sb)
        {
            sb.AppendLine($":{device.Name}");
            var addresses = IronPythonManager.Hook(device, IPyHooks.Order_ExportRegisters) as uint[] ?? AllDisplayAddressesInOrder;
            foreach (var addr in addresses)
            {
                sb.AppendLine(Registers[addr].AsExportString);
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Parses TP2 text lines, skipping blank lines, '#' comments and ':' device headers. Each
        /// parsed line gets its register width from the structure; an address outside the structure
        /// throws, naming the zero-based line index.
        /// </summary>
        internal List<IInputLine> ProcessInputLinesTP2(ReadOnlySpan<string> lines)
        {
            List<IInputLine> res = new List<IInputLine>(lines.Length);
            for (int i = 0; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i]) || lines[i].StartsWith('#') || lines[i].StartsWith(':'))
                {
                    continue;
                }

                IInputLine line = new InputLineTP2(lines[i], i);
                if (TryGetDataSize(line.Address, out var dataSize))
                {
                    line.RegSize = (int)dataSize;
                }
                else
                {
                    throw new IndexOutOfRangeException($"Line {i}: Embedded address 0x{line.Address:X} not present in structural register map.");
                }

                res.Add(line);
            }
            return res;
        }

        /// <summary>
        /// Parses TP1 lines through the unpacker, skipping blank lines, '#' comments and any line
        /// containing INIT. Throws if no unpacker was installed.
        /// </summary>
        internal List<IInputLine> ProcessInputLinesTP1(ReadOnlySpan<string> lines)
        {
            List<IInputLine> res = new List<IInputLine>(lines.Length);
            if (TP1HexRegisterImportUnpackerFunction == null)
            {
                throw new MissingMethodException("TICS Pro 1.x import functions have not been defined!");
            }

            for (int i = 0; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i]) || lines[i].StartsWith('#') || lines[i].Contains("INIT"))
                {
                    continue;
                }

                IInputLine line = new InputLineTP1(lines[i], i, TP1HexRegisterImportUnpackerFunction);
                if (TryGetDataSize(line.Address, out var dataSize))
                {
                    line.RegSize = (int)dataSize;
                }
                else
                {
                    throw new IndexOutOfRangeException($"Line {i}: Embedded address 0x{line.Address:X} not present in structural register map.");
                }
                res.Add(line);
            }
            return res;
        }

        #endregion RegisterIOInterface

        #region DisposeAndDestructor

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs its cleanup only once; later calls return early. Managed cleanup drops the unpacker
        /// and the field links and disposes every cached Register before emptying the cache.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                TP1HexRegisterImportUnpackerFunction = null;
                RegistersByField.Clear();
                foreach (var reg in Registers.Values)
                {
                    reg.Dispose();
                }
                Registers.Clear();
            }
            _disposed = true;
        }

        #endregion DisposeAndDestructor
    }
}
