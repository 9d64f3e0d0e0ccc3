/*
 * Builds an in-memory model of one device from its primary INI file, and moves that model's state
 * to and from saved configuration files. The constructor reads the sections in a fixed order:
 * toolbar, registers, fields, register pages, I/O configs, GPIO, variables, NVM, then page
 * layouts. This order matters because later readers check names against the dictionaries that
 * earlier readers filled. Each reader wraps its failures in a TICSProException that starts with
 * OnFail. Fields, aliases and variables are also published into the device's IronPython scope, and
 * PythonUpdate and PythonUpdateUI run the scripts queued by the two Mark methods. The Load and
 * Save method pairs exchange register, NVM, variable, selector and I/O state with sections named
 * after a given prefix, and Dispose shuts down the Python scope before releasing the owned
 * objects.
 */
using IronPython.Runtime;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using USBIO;

namespace Pages
{
    public partial class Device : IDisposable
    {
        /// <summary>
        /// Built once from the generated pattern at the end of the class. ValidateFieldDefinition
        /// uses it to check ACCESS strings such as "RW", "RSVD-R" or "INIT_W1C" before they are
        /// converted to AccessPolicy.
        /// </summary>
        private static readonly Regex accessPolicyParser = AccessPolicyParser();
        /// <summary>
        /// Shared check that a name can be bound as a Python identifier. The first character must
        /// be a letter or underscore and the rest word characters, so "_x1" passes while "1x" and
        /// "a-b" fail. Field, variable, NVM page and NVM field names all go through it.
        /// </summary>
        private static readonly Regex pythonicIdentifier = PythonicIdentifier();

        /// <summary>
        /// Per-GPIO tables indexed by position in the [GPIO] section. It is assigned only when that
        /// section exists, so it stays unset on devices without GPIO, and Dispose sets it back to
        /// null.
        /// </summary>
        public IOControllerGPIOTableEntry GPIOConfigs;

        /// <summary>
        /// The variable or field whose change started the pending Python update. Only the first
        /// mark made while no update is running is kept, and PythonUpdate resets this to null once
        /// the script finishes.
        /// </summary>
        private IDV2? originDV = null;
        /// <summary>
        /// Guards Dispose(bool) so the teardown runs at most once.
        /// </summary>
        private bool _disposed;

        public string Name => DeviceInfo.Name;
        public Version Version => DeviceInfo.Version;
        public DeviceInfo DeviceInfo { get; private set; }
        public Version MinVersion => DeviceInfo.MinimumCompatibleDeviceVersion;
        public DeviceType Type { get; private set; }
        /// <summary>
        /// Name of the I/O config in use. It is set from the single [IOCONFIGS] subsection with
        /// DEFAULT = true, and saved I/O settings are compared against it to decide whether a
        /// config is live.
        /// </summary>
        public string ActiveIOConfig { get; set; } = "";
        public string DefaultInterface { get; private set; } = "";
        /// <summary>
        /// Prefix put on every load error, built from the device label, so that a message from any
        /// reader names the device that failed.
        /// </summary>
        public string OnFail { get; private set; }
        public INIParser.ConfigFileReader DataINI { get; private set; }
        /// <summary>
        /// Fields keyed by their primary name only. Alias lookups go through Aliases, which maps
        /// each alias to that primary key.
        /// </summary>
        public readonly Dictionary<string, IMappedField> Fields = [];
        public readonly Dictionary<string, IDV2> Variables = [];
        public readonly Dictionary<string, string> Aliases = [];
        /// <summary>
        /// Names of all GPIOs. The layout validators use it to reject pages and controls that reuse
        /// a GPIO name.
        /// </summary>
        public readonly HashSet<string> GPIOByName = [];
        public string StartPage { get; private set; }
        public readonly List<ToolbarButtonViewModel> ToolbarButtons = [];
        public readonly Dictionary<string, IOControllerRoutingEntry> IOConfigs = [];
        public RegisterMap RegMap { get; private set; }
        public NVM? NVM { get; private set; }
        public UserControlFieldReference UCFR = new UserControlFieldReference();
        /// <summary>
        /// Top-level pages in display order, with the built-in User Controls and Raw Registers
        /// entries first when they exist. Nested pages hang off each entry's Children.
        /// </summary>
        public ContentHostDefinition[] PageTree { get; private set; } = [];
        /// <summary>
        /// Frame groups keyed by their [FRAMEGROUPS.&lt;group&gt;] subsection name, each holding
        /// its frames in ordinal order.
        /// </summary>
        public Dictionary<string, ContentHostDefinition[]> Frames { get; private set; } = [];
        /// <summary>
        /// Flex panels keyed by their NAME. Controls of type FlexPanel are resolved against these
        /// keys.
        /// </summary>
        public Dictionary<string, ContentHostDefinition> FlexPanels { get; private set; } = [];
        public IncludedConfigViewModel[] IncludedConfigs { get; private set; } = [];
        public readonly HashSet<string> RequiresUIUpdate = [];
        /// <summary>
        /// Variables or fields queued by MarkForPythonUpdateUI. Because this is a set, marking the
        /// same one twice runs its UI function once. PythonUpdateUI empties it after running them
        /// all.
        /// </summary>
        private readonly HashSet<IDV2> uiUpdateDVs = [];

        /// <summary>
        /// skipINIValidation defaults to true, so the name, range and layout checks run only when
        /// the caller passes false. Parse errors such as missing required keys are reported either
        /// way.
        /// </summary>
        public Device(DeviceInfo di, bool skipINIValidation = true)
        {
            DeviceInfo = di;
            Type = DeviceType.BuiltinDevice;
            OnFail = "Failed to load " + di.Label + ": ";
            // The fallback INI path is used only when PrimaryINI is null.
            DataINI = new INIParser.ConfigFileReader(di.PrimaryINI ?? di.FallbackPrimaryINI);
            CreateIncludedConfigsMenuItems();
            // The Python scope must exist before the readers run, because the field and variable
            // readers add objects to it and the NVM reader runs a script in it.
            IronPythonManager.Initialize(this);

            ReadToolbarSection(skipINIValidation);
            ReadRegisterSection(skipINIValidation);
            ReadFieldSection(skipINIValidation); //has to be after register map
            AssignRegisterPages(skipINIValidation);
            ReadIOConfigsSections(skipINIValidation);
            ReadGPIOSection(skipINIValidation); //has to be after ReadIOConfigsSections
            ReadVariableSection(skipINIValidation); //needs to be after ReadGPIOSection
            ReadNVMSection(skipINIValidation);
            ReadFlexPages(skipINIValidation); //has to be last, needs to do name validation against all previously-loaded content

            // Runs after every reader so that each variable's Python functions can refer to any
            // field, variable or layout script loaded above.
            IronPythonManager.LoadFunctionsForAllVariables(this);

            // Assigning each button's function to itself runs the property setter again now that
            // all scripts are loaded. Whatever the setter looks up therefore sees the complete
            // Python scope rather than the partly built one that existed when the toolbar was
            // read.
            foreach (ToolbarButtonViewModel button in ToolbarButtons)
                button.ToolbarFunction = button.ToolbarFunction;
        }

        /// <summary>
        /// True while PythonUpdate awaits an update function. Together with IsPythonUIActive, it
        /// keeps a second update from starting while one is in progress.
        /// </summary>
        internal bool IsPythonActive { get; set; } = false;
        internal bool IsPythonUIActive { get; private set; } = false;

        /// <summary>
        /// Records the first variable that changes outside a running update. Later marks are
        /// ignored until PythonUpdate consumes it, so several changes before one PythonUpdate call
        /// lead to a single script run for the first variable marked.
        /// </summary>
        internal void MarkForPythonUpdate(IDV2 dv)
        {
            // Marks made while either kind of update is running are dropped, so values written by
            // the scripts themselves do not queue another update.
            if (!IsPythonActive && !IsPythonUIActive && originDV is null)
            {
                originDV = dv;
                return;
            }
        }

        /// <summary>
        /// Unlike MarkForPythonUpdate, this accepts marks at any time, including while a script is
        /// running.
        /// </summary>
        internal void MarkForPythonUpdateUI(IDV2 dv)
        {
            uiUpdateDVs.Add(dv);
        }

        /// <summary>
        /// Runs the update function of the recorded origin variable once, then clears the origin.
        /// When nothing was marked it does nothing and leaves both flags unchanged.
        /// </summary>
        internal async Task PythonUpdate()
        {
            // A call made while an update is running is reported as error 1999 and returns at once
            // rather than waiting, so two update functions never run at the same time.
            if (IsPythonActive)
            {
                ErrorHandling.RaiseError(1999, "Python update function is already active (originDV=" + (originDV?.Name) + "), but an update function was called from control/API again.");
                return;
            }
            if (IsPythonUIActive)
            {
                ErrorHandling.RaiseError(1999, "Python update UI function is already active (originDV=" + (originDV?.Name) + "), but an update function was called from control/API again.");
                return;
            }
        
            // The flag is set before the await and cleared after it, so any call that arrives
            // during the await hits the checks above.
            if (originDV is not null)
            {
                IsPythonActive = true;
                await IronPythonManager.ExecuteUpdateFunctionAsync(originDV);
                // originDV is cleared only after the await. Marks made while the script runs are
                // therefore rejected by MarkForPythonUpdate rather than starting a second pass.
                originDV = null;
                IsPythonActive = false;
            }
        }

        /// <summary>
        /// Runs the UI update function of every queued variable in the set's enumeration order,
        /// then empties the queue. Rejects re-entry the same way PythonUpdate does.
        /// </summary>
        internal async Task PythonUpdateUI()
        {
            if (IsPythonActive)
            {
                ErrorHandling.RaiseError(1999, "Python update function is already active (originDV=" + (originDV?.Name) + "), but an update UI function was called from control/API again.");
                return;
            }
            if (IsPythonUIActive)
            {
                ErrorHandling.RaiseError(1999, "Python update UI function is already active (originDV=" + (originDV?.Name) + "), but an update UI function was called from control/API again.");
                return;
            }

            // With nothing queued, the flags are left untouched and the call returns immediately.
            if (uiUpdateDVs.Count > 0)
            {
                IsPythonUIActive = true;

                // Each UI function is awaited before the next one starts, so they never overlap.
                foreach (IDV2 dv in uiUpdateDVs)
                    await IronPythonManager.ExecuteUpdateUIFunctionAsync(dv);

                // The queue is cleared only after every function has run, and IsPythonUIActive is
                // reset after that.
                uiUpdateDVs.Clear();
                IsPythonUIActive = false;
            }
        }

        /// <summary>
        /// Accepts either a primary field name or an alias. An alias counts only if the primary
        /// name it maps to is present in Fields.
        /// </summary>
        public bool HasField(string fieldName)
        {
            return Fields.ContainsKey(fieldName) || (Aliases.TryGetValue(fieldName, out string? fieldKey) && Fields.ContainsKey(fieldKey));
        }

        public bool TryGetField(string fieldName, [NotNullWhen(true)] out IMappedField? field)
        {
            // Tries the primary name first, then resolves an alias to its primary key. For
            // example, if Aliases maps "OLD_NAME" to "NEW_NAME", both names return the same field
            // object.
            return Fields.TryGetValue(fieldName, out field) || (Aliases.TryGetValue(fieldName, out string? fieldKey) && Fields.TryGetValue(fieldKey, out field));
        }

        /// <summary>
        /// Builds the included-configs menu tree from the device's configs directory. A missing
        /// directory gives an empty menu rather than an error.
        /// </summary>
        public void CreateIncludedConfigsMenuItems()
        {
            DirectoryInfo devConfDir = new(DeviceInfo.ConfigsDirectory);
            if (!devConfDir.Exists)
            {
                IncludedConfigs = [];
                return;
            }
            try
            {
                // Scans recursively from the directory's full path. Any directory or INI error
                // during the scan is rethrown with the device's load-failure prefix, keeping the
                // original as the inner exception.
                IncludedConfigs = CreateIncludedConfigsMenuItems(devConfDir.FullName);
            }
            catch (Exception e)
            {
                throw new TICSProException(OnFail + "\r\n" + e.Message, e, ExceptionSeverity.Unknown);
            }
        }

        /// <summary>
        /// Reads the [TOOLBAR] keys LABEL, FUNCTION and optional HIDDEN for indices 0 to COUNT-1,
        /// each key name ending in the suffix GetStrIndex builds from the index, and creates one
        /// button per index.
        /// </summary>
        private void ReadToolbarSection(bool skipINIValidation = false)
        {
            // A device without a toolbar section simply has no buttons.
            if (!DataINI.TryGetSection("TOOLBAR", out INIParser.Section section))
                return;

            // COUNT defaults to 0, so a section without COUNT adds no buttons. A negative value is
            // an error.
            int size = section.GetInteger("COUNT", false, 0);
            if (size < 0)
                throw new TICSProException(OnFail + "\r\n[TOOLBAR].COUNT must be >= 0.", ExceptionSeverity.Unknown);
            if (size == 0)
                return;

            // All entries are read into arrays first. A missing required key then fails before any
            // button exists, and ToolbarButtons is not left half filled by a read error.
            string[] labels = new string[size];
            string[] functions = new string[size];
            bool[] hiddens = new bool[size];

            try
            {
                for (int i = 0; i < size; i++)
                {
                    string suffix = INIParser.INIUtilities.GetStrIndex(i);
                    labels[i] = section.GetString("LABEL" + suffix, false);
                    functions[i] = section.GetString("FUNCTION" + suffix, false);
                    // HIDDEN is optional, while LABEL and FUNCTION are required; a missing
                    // required key throws inside this try.
                    hiddens[i] = section.GetBoolean("HIDDEN" + suffix, true);
                }
            }
            catch (Exception e)
            {
                throw new TICSProException(OnFail + "\r\n" + e.Message, e, ExceptionSeverity.Unknown);
            }

            try
            {
                // When validation is on, each FUNCTION must be a pythonic identifier, and each
                // LABEL must be at most 50 characters and not blank. Validation stops at the first
                // bad index.
                if (!skipINIValidation)
                {
                    for (int i = 0; i < size; i++)
                    {
                        if (!PythonicIdentifier().IsMatch(functions[i]))
                            throw new TICSProException($"[TOOLBAR].FUNCTION{INIParser.INIUtilities.GetStrIndex(i)} = \"{functions[i]}\" is not a valid pythonic identifier; functions must be valid pythonic identifiers.", ExceptionSeverity.Unknown);
                        if (labels[i].Length > 50)
                            throw new TICSProException($"[TOOLBAR].LABEL{INIParser.INIUtilities.GetStrIndex(i)} = \"{labels[i]}\" must be < 50 characters. This is an arbitrary limit and may be modified if needed - contact TICS Pro+ maintainer if this is an issue.", ExceptionSeverity.Unknown);
                        if (string.IsNullOrWhiteSpace(labels[i]))
                            throw new TICSProException($"[TOOLBAR].LABEL{INIParser.INIUtilities.GetStrIndex(i)} = \"{labels[i]}\"; label must not be null, empty, or whitespace.", ExceptionSeverity.Unknown);
                    }
                }

                // Each button receives its index, so the buttons keep the INI order.
                for (int i = 0; i < size; i++)
                    ToolbarButtons.Add(new ToolbarButtonViewModel(this, labels[i], functions[i], i, hiddens[i]));
            }
            catch (Exception e)
            {
                throw new TICSProException(OnFail + "\r\n" + e.Message, e, ExceptionSeverity.Unknown);
            }
        }


        /// <summary>
        /// Creates the UI pages for a loaded device. hasRawRegs and hasUserControls use the same
        /// conditions ReadPageTreeDefinitions uses to add the built-in pages, so offset equals the
        /// number of built-in entries at the front of PageTree.
        /// </summary>
        public static void CreatePages(Device d)
        {
            bool hasRawRegs = d.RegMap is not null;
            bool hasUserControls = hasRawRegs && d.Fields.Count > 0;
            // With a register map and at least one field, offset is 2. Flex panels are then
            // created only when PageTree has more than two entries, that is, at least one page
            // defined in the INI.
            int offset = hasUserControls ? 2 : hasRawRegs ? 1 : 0;
            if (d.PageTree.Length > offset)
            {
                FlexPanel.CreateFlexPanelsForDevice(d, offset);
            }
            if (hasRawRegs)
                RawRegisters.CreateRawRegistersPageForDevice(d);
            if (hasUserControls)
                UserControls.CreateUserControlsPageForDevice(d);
        }

        /// <summary>
        /// RegMap is assigned on every normal return; every failure path throws instead.
        /// </summary>
        [MemberNotNull(nameof(RegMap))]
        public void ReadRegisterSection(bool skipINIValidation = false)
        {
            uint[] address;
            ulong[]? rowcount;
            uint[]? end, firstdisplayaddr, lastdisplayaddr;
            ulong[]? lastdisplayrowcount;
            uint[] datasize;

            uint? protoRegSize = null, protoConSize = null, protoConOffset = null;

            INIParser.Section r;

            try
            {
                r = DataINI.GetSection("REGISTERS");
                // The start of each structural address range may be given as ADDRESS or
                // ADDRESS_START. ADDRESS is used when both exist.
                if (r.HasKey("ADDRESS"))
                    address = r.GetIntegerArray<uint>("ADDRESS");
                else
                    address = r.GetIntegerArray<uint>("ADDRESS_START");

                // Range ends come from ROWCOUNT, the number of rows per range, when present,
                // otherwise from ADDRESS_STOP, the inclusive last address. Afterwards exactly one
                // of rowcount and end is non-null.
                if (r.HasKey("ROWCOUNT"))
                {
                    rowcount = r.GetIntegerArray<ulong>("ROWCOUNT");
                    end = null;
                }
                else
                {
                    rowcount = null;
                    end = r.GetIntegerArray<uint>("ADDRESS_STOP");
                }

                // DATASIZE is required and gives the register bit width of each range.
                datasize = r.GetIntegerArray<uint>("DATASIZE");

                // [REGISTERS.DISPLAY] optionally describes the ranges shown in the UI, using the
                // same ADDRESS/ROWCOUNT or ADDRESS_START/ADDRESS_STOP forms as the structural
                // ranges.
                if (DataINI.TryGetSection("REGISTERS.DISPLAY", out var s))
                {
                    if (s.HasKey("ADDRESS"))
                        firstdisplayaddr = s.GetIntegerArray<uint>("ADDRESS");
                    else
                        firstdisplayaddr = s.GetIntegerArray<uint>("ADDRESS_START");

                    if (s.HasKey("ROWCOUNT"))
                    {
                        lastdisplayrowcount = s.GetIntegerArray<ulong>("ROWCOUNT");
                        lastdisplayaddr = null;
                    }
                    else
                    {
                        lastdisplayrowcount = null;
                        lastdisplayaddr = s.GetIntegerArray<uint>("ADDRESS_STOP");
                    }
                }
                else
                {
                    // Without a display section, the displayed ranges are copies of the structural
                    // ones, placed in separate arrays rather than sharing the same array
                    // references.
                    firstdisplayaddr = new uint[address.Length];
                    Array.Copy(address, firstdisplayaddr, address.Length);

                    if (rowcount is not null)
                    {
                        lastdisplayrowcount = new ulong[rowcount.Length];
                        Array.Copy(rowcount, lastdisplayrowcount, rowcount.Length);
                        lastdisplayaddr = null;
                    }
                    else if (end is not null)
                    {
                        lastdisplayrowcount = null;
                        lastdisplayaddr = new uint[end.Length];
                        Array.Copy(end, lastdisplayaddr, end.Length);
                    }
                    else
                        throw new NullReferenceException("UNREACHABLE");
                }

                //Prototype devices only
                if (r.HasKey("TP1_REGISTER_LENGTH") || r.HasKey("TP1_CONTROL_LENGTH") || r.HasKey("TP1_CONTROL_LENGTH_OFFSET"))
                {
                    // If any of the three prototype keys exists, all three are read, with missing
                    // ones taken as 0. Otherwise all three stay null.
                    protoRegSize = r.GetInteger("TP1_REGISTER_LENGTH", false, 0U);
                    protoConSize = r.GetInteger("TP1_CONTROL_LENGTH", false, 0U);
                    protoConOffset = r.GetInteger("TP1_CONTROL_LENGTH_OFFSET", false, 0U);
                }
            }
            catch (Exception e)
            {
                throw new TICSProException(OnFail + "\r\n" + e.Message, e, ExceptionSeverity.Unknown);
            }
            try
            {
                // The RegisterMap constructor receives the raw arrays and the validation flag. Its
                // errors are reported with the [REGISTERS] section's error context added to the
                // device prefix.
                RegMap = new(this, address, rowcount, end, datasize, firstdisplayaddr, lastdisplayrowcount, lastdisplayaddr, protoRegSize, protoConSize, protoConOffset, skipINIValidation);
            }
            catch (Exception e)
            {
                throw new TICSProException(OnFail + "\r\n" + r.OnError + e.Message, e, ExceptionSeverity.Unknown);
            }
        }

        /// <summary>
        /// Reads every [FIELDS.&lt;name&gt;] subsection in two passes. The first pass parses keys
        /// into parallel arrays. The second validates each field, builds its description, creates
        /// the field, and registers its name and aliases in Python and in the dictionaries.
        /// </summary>
        public void ReadFieldSection(bool skipINIValidation = false)
        {
            // Without FIELDS subsections the device has no fields, and CreatePages then skips the
            // User Controls page.
            if (!DataINI.TryGetSubsections("FIELDS", out List<INIParser.Section> sL))
                return;
            int size = sL.Count;

            if (size == 0)
                return;

            // Every array below is indexed by the subsection's position in sL, so index i refers
            // to the same field in both passes.
            string[][] alias = new string[size][];

            uint[][] address = new uint[size][];
            uint[][] offset = new uint[size][];
            uint[][] fieldOffset = new uint[size][];
            uint[][] width = new uint[size][];

            string[] accessPolicy = new string[size];
            string[] group = new string[size];
            string[] subgroup = new string[size];
            bool[] hasValues = new bool[size];

            NumericVariableData<ulong>[] dataFields = new NumericVariableData<ulong>[size];

            INIParser.Section section;
            int i;

            try
            {
                for (i = 0; i < size; i++)
                {
                    section = sL[i];
                    string fieldname = section.SubsectionName;
                    section.TryGetStringArray("ALIASES", out alias[i]);
                    string description = section.GetString("DESCRIPTION", true, "No description provided.");
                    // ADDRESS, MAPOFFSET, FIELDOFFSET and WIDTH are arrays with one entry per bit
                    // span of the field. Their lengths are compared only during validation.
                    address[i] = section.GetIntegerArray<uint>("ADDRESS");
                    offset[i] = section.GetIntegerArray<uint>("MAPOFFSET");
                    fieldOffset[i] = section.GetIntegerArray<uint>("FIELDOFFSET");
                    width[i] = section.GetIntegerArray<uint>("WIDTH");
                    // Defaults: ACCESS is RW, GROUP is "User Controls" and SUBGROUP is
                    // "<Uncategorized>".
                    accessPolicy[i] = section.GetString("ACCESS", true, "RW");
                    group[i] = section.GetString("GROUP", true, "User Controls");
                    subgroup[i] = section.GetString("SUBGROUP", true, "<Uncategorized>");
                    // A field is a selector exactly when VALCOUNT exists. Only selectors may have
                    // alternate representation subsections, that is, subsections below
                    // [FIELDS.<name>].
                    hasValues[i] = section.HasKey("VALCOUNT");
                    if (hasValues[i])
                        dataFields[i] = NumericSelectorVariableData.CreateField(fieldname, description, width[i], section);
                    else
                    {
                        if (DataINI.HasSubsections(section.SectionName))
                            throw new TICSProException($"[FIELDS.{fieldname}] is not a selector, but alternate selector representation subsections are defined; Non-selector fields may not define alternate representation subsections.", ExceptionSeverity.Unknown);
                        dataFields[i] = NumericVariableData.CreateField(fieldname, description, width[i]);
                    }
                }
            }
            catch (Exception e)
            {
                throw new TICSProException(OnFail + "\r\n" + e.Message, e, ExceptionSeverity.Unknown);
            }

            try
            {
                for (i = 0; i < size; i++)
                {
                    NumericVariableData<ulong> data = dataFields[i];

                    if (!skipINIValidation)
                    {
                        // Validation runs for each field just before it is added, so the
                        // uniqueness checks compare it with fields and aliases added by earlier
                        // iterations.
                        ValidateFieldDefinition(data, alias[i], address[i], offset[i], fieldOffset[i], width[i], accessPolicy[i]);
                        if (hasValues[i])
                            ((ISelectorVariableDataValidator)data).ValidateData("FIELDS");
                    }

                    // SpanMapping pairs each register span with the position of its bits in the
                    // field value.
                    SpanMapping regMapping = new SpanMapping(address[i], offset[i], fieldOffset[i], width[i]);
                    // The ACCESS string is converted to the enum by replacing hyphens with
                    // underscores, so "RSVD-RW" becomes RSVD_RW. With validation skipped, a string
                    // the enum does not accept makes Enum.Parse throw here.
                    AccessPolicy accesPol = Enum.Parse<AccessPolicy>(accessPolicy[i].Replace('-', '_'));
                    int bitSpanCount = address[i].Length;

                    StringBuilder description = new();
                    description.AppendLine($"Field Name: {data.Name}");
                    description.AppendLine();
                    description.Append("Register Map Info");
                    // The heading ends in "(MSB to LSB):" only when the field spans more than one
                    // register span.
                    description.AppendLine(bitSpanCount == 1 ? ":" : " (MSB to LSB):");

                    // Spans are listed from the last array entry to the first. Each line shows
                    // field bits, then register bits. A 1-bit span with FIELDOFFSET 3, ADDRESS 5
                    // and MAPOFFSET 2 prints "(3)=>R5[2]". A 4-bit span with FIELDOFFSET 4,
                    // ADDRESS 12 and MAPOFFSET 0 prints "(7:4)=>R12[3:0]".
                    for (int j = bitSpanCount - 1; j >= 0; j--)
                    {
                        if (width[i][j] == 1)
                            description.AppendLine($"({fieldOffset[i][j]})=>R{address[i][j]}[{offset[i][j]}]");
                        else
                            description.AppendLine($"({fieldOffset[i][j] + width[i][j] - 1}:{fieldOffset[i][j]})=>R{address[i][j]}[{offset[i][j] + width[i][j] - 1}:{offset[i][j]}]");
                    }

                    description.AppendLine();
                    description.AppendLine($"Description: {data.Description}");
                    description.AppendLine(accessPolicy[i]);

                    // The composed text, ending with the original description and the ACCESS
                    // string, replaces the description on the data object before the field is
                    // created from it.
                    data.Description = description.ToString();

                    // Selector fields go through the selector factory. The cast holds because
                    // hasValues[i] is the same condition that made the first pass create the data
                    // with NumericSelectorVariableData.CreateField.
                    IMappedField field = hasValues[i]
                        ? DVFactory.NewFieldSel(this, (NumericSelectorVariableData<ulong>)data, regMapping, accesPol, alias[i])
                        : DVFactory.NewField(this, data, regMapping, accesPol, alias[i]);

                    // The field is reachable from Python under its primary name and under each
                    // alias, all bound to the same object.
                    IronPythonManager.AddToScriptScope(field, field.Name, this);
                    Fields.Add(field.Name, field);
                    foreach (string realName in alias[i])
                    {
                        IronPythonManager.AddToScriptScope(field, realName, this);
                        // Dictionary.Add throws on a repeated alias, so duplicates stop the load
                        // even when validation is skipped.
                        Aliases.Add(realName, field.Name);
                    }
                    // UCFR files the field under its GROUP and SUBGROUP.
                    UCFR.Add(field, group[i], subgroup[i]);
                }

                // This actually modifies fields in memory - not just validation
                RegMap.MapFieldsToRegisters(Fields.Values);
            }
            catch (Exception e)
            {
                // Second-pass errors are prefixed with the error context of the subsection being
                // processed when the exception was thrown.
                throw new TICSProException(OnFail + "\r\n" + sL[i].OnError + e.Message, e, ExceptionSeverity.Unknown);
            }
        }

        /// <summary>
        /// Throws on the first broken rule: a duplicate or clashing name or alias, a non-pythonic
        /// name, mismatched array lengths, a zero width, an address outside the register map, a
        /// span that runs past the register's data width, or a malformed ACCESS string.
        /// </summary>
        private void ValidateFieldDefinition(NumericVariableData<ulong> data, string[] alias, uint[] address, uint[] offset, uint[] fieldoffset, uint[] width, string accessPolicy)
        {
            // Only primary names already in Fields are checked here; aliases are compared in the
            // loop below.
            if (Fields.TryGetValue(data.Name, out IMappedField? existingField))
                if (existingField.Name == data.Name)
                    throw new TICSProException($"Field name \"{data.Name}\" is duplicated. Field names must be unique.\n\nNote: it should not be possible to get this error message, since uniqueness of section names is enforced...", ExceptionSeverity.Unknown);
                else
                    throw new TICSProException($"Field \"{existingField.Name}\" with alias \"{data.Name}\" already exists. Field names and aliases must be unique.", ExceptionSeverity.Unknown);

            if (!pythonicIdentifier.IsMatch(data.Name))
                throw new TICSProException($"Field name \"{data.Name}\" is not a valid pythonic identifier.", ExceptionSeverity.Unknown);
            // Each alias must differ from every existing field name and from every alias defined
            // by earlier fields.
            foreach (string realName in alias)
            {
                if (Fields.TryGetValue(realName, out existingField))
                    throw new TICSProException($"Field \"{data.Name}\" defines alias \"{realName}\", but a field with name \"{realName}\" already exists. Field names and aliases must be unique.", ExceptionSeverity.Unknown);
                else if (Aliases.TryGetValue(realName, out string? existingFieldNameForAlias))
                    throw new TICSProException($"Field \"{data.Name}\" defines alias \"{realName}\", but a field with name \"{existingFieldNameForAlias}\" also defines alias \"{realName}\". Field names and aliases must be unique.", ExceptionSeverity.Unknown);
            }
            // All four arrays must have one entry per span.
            if ((address.Length != offset.Length) || (address.Length != width.Length) || (address.Length != fieldoffset.Length))
                throw new TICSProException($"Mismatched array lengths address[{address.Length}], start[{offset.Length}], fieldoffset[{fieldoffset.Length}], width[{width.Length}].", ExceptionSeverity.Unknown);

            for (int i = 0; i < address.Length; i++)
            {
                if (width[i] == 0)
                    throw new TICSProException($"width[{i}]=0; value must be > 0.", ExceptionSeverity.Unknown);
                if (!RegMap.Contains(address[i], false))
                    throw new TICSProException($"address[{i}]={address[i]} value is outside of defined address range(s) in the register map.", ExceptionSeverity.Unknown);

                // The data size of the span's register bounds both the start bit and the end. With
                // DATASIZE 16, MAPOFFSET 12 and WIDTH 4 fits (12+4=16), while WIDTH 5 fails
                // (17>16).
                RegMap.TryGetDataSize(address[i], out uint ds);
                if (offset[i] >= ds)
                    throw new TICSProException($"start[{i}]={offset[i]}; value exceeds data width ({ds} bits) of register address address[{i}]={address[i]}.", ExceptionSeverity.Unknown);

                if ((offset[i] + width[i]) > ds)
                    throw new TICSProException($"start[{i}]={offset[i]} + width[{i}]={width[i]} = {offset[i] + width[i]}; value exceeds data width ({ds} bits) of register address address[{i}]={address[i]}.", ExceptionSeverity.Unknown);
            }

            // The regex requires the whole string to match. "RW", "RSVD_W" and "INIT-W1C" pass,
            // while "rw" or "CONST-INIT-R" fail.
            if (!accessPolicyParser.IsMatch(accessPolicy))
                throw new TICSProException($"accessPolicy={accessPolicy}; Access Policy must satisfy \"[RSVD-][(CONST-|INIT-)](R|W|RW|W1C)\".", ExceptionSeverity.Unknown);
        }

        /// <summary>
        /// Reads [REGISTERS.PAGES] and hands its ranges and page data to the register map. It runs
        /// after ReadRegisterSection because it extends RegMap, and a device without this section
        /// keeps the map as it is.
        /// </summary>
        public void AssignRegisterPages(bool skipINIValidation = false)
        {
            if (!DataINI.TryGetSection("REGISTERS.PAGES", out INIParser.Section section))
                return;

            uint[] address;
            ulong[]? rowcount;
            uint[]? end;
            string[] pageField;
            ulong[] pageValue;
            try
            {
                // Ranges use the same ADDRESS/ADDRESS_START and ROWCOUNT/ADDRESS_STOP forms as
                // [REGISTERS].
                if (section.HasKey("ADDRESS"))
                    address = section.GetIntegerArray<uint>("ADDRESS");
                else
                    address = section.GetIntegerArray<uint>("ADDRESS_START");

                if (section.HasKey("ROWCOUNT"))
                {
                    rowcount = section.GetIntegerArray<ulong>("ROWCOUNT");
                    end = null;
                }
                else
                {
                    rowcount = null;
                    end = section.GetIntegerArray<uint>("ADDRESS_STOP");
                }

                // PAGEFIELD is read with the number of ranges passed as its expected length;
                // PAGEVALUE is read without one.
                pageField = section.GetStringArray("PAGEFIELD", (uint)address.Length);
                pageValue = section.GetIntegerArray<ulong>("PAGEVALUE");
            }
            catch (Exception e)
            {
                throw new TICSProException(OnFail + "\r\n" + e.Message, e, ExceptionSeverity.Unknown);
            }

            try
            {
                RegMap.AddPagePreambleData(address, rowcount, end, pageField, pageValue, skipINIValidation);
            }
            catch (Exception e)
            {
                throw new TICSProException(OnFail + "\r\n" + section.OnError + e.Message, e, ExceptionSeverity.Unknown);
            }
        }

        /// <summary>
        /// Reads the [GPIO] keys NAME, ADDRESS, MODE and STATE for indices 0 to COUNT-1 into
        /// GPIOConfigs, then records each name in GPIOByName.
        /// </summary>
        public void ReadGPIOSection(bool skipINIValidation = false)
        {
            if (!DataINI.TryGetSection("GPIO", out INIParser.Section section))
                return;

            // GPIOConfigs is created even when COUNT is 0, so a present but empty section still
            // yields an empty table.
            int size = section.GetInteger<int>("COUNT", false, 0);
            GPIOConfigs = new IOControllerGPIOTableEntry(size);

            if (size == 0)
                return;

            try
            {
                for (int i = 0; i < size; i++)
                {
                    string idx = INIParser.INIUtilities.GetStrIndex(i);

                    string name = section.GetString("NAME" + idx, false);
                    GPIOConfigs.Name[i] = name;
                    // Indices maps each name back to its position in the tables.
                    GPIOConfigs.Indices[name] = i;
                    GPIOConfigs.Address[i] = section.GetInteger<uint>("ADDRESS" + idx, false);
                    // MODE and STATE default to NoChange and are parsed case-insensitively, so
                    // "nochange" and "NoChange" give the same value.
                    GPIOConfigs.Mode[i] = Enum.Parse<GPIOMode>(section.GetString("MODE" + idx, true, "NoChange"), true);
                    GPIOConfigs.State[i] = Enum.Parse<GPIOState>(section.GetString("STATE" + idx, true, "NoChange"), true);
                }

                // Validation rejects names that match a field and addresses used twice. The field
                // check depends on ReadFieldSection having run first.
                if (!skipINIValidation)
                {
                    HashSet<uint> addresses = [];
                    for (int i = 0; i < size; i++)
                    {
                        if (Fields.ContainsKey(GPIOConfigs.Name[i]))
                            throw new TICSProException($"[GPIO].NAME{INIParser.INIUtilities.GetStrIndex(i)} duplicate of existing field; GPIO names must be globally unique.", ExceptionSeverity.Unknown);
                        if (GPIOConfigs.Address[i] < 0)
                            throw new TICSProException($"[GPIO].ADDRESS{INIParser.INIUtilities.GetStrIndex(i)} = {GPIOConfigs.Address[i]}; Address must be >= 0.", ExceptionSeverity.Unknown);

                        // HashSet.Add returns false for an address already seen, for example when
                        // two entries both use ADDRESS 3.
                        if (!addresses.Add(GPIOConfigs.Address[i]))
                            throw new TICSProException($"[GPIO].ADDRESS{INIParser.INIUtilities.GetStrIndex(i)} = {GPIOConfigs.Address[i]}; Address already defined.", ExceptionSeverity.Unknown);
                    }
                }

                // GPIOByName is filled only after every entry has been read and, if enabled,
                // validated.
                for (int i = 0; i < size; i++)
                    GPIOByName.Add(GPIOConfigs.Name[i]);
            }
            catch (Exception e)
            {
                throw new TICSProException(OnFail + "\r\n" + e.Message, e, ExceptionSeverity.Unknown);
            }
        }

        /// <summary>
        /// Reads [IOCONFIGS] and each [IOCONFIGS.&lt;name&gt;] subsection into a routing entry. The
        /// entry holds the protocol, bus, bus address and one key/value dictionary per COUNT index.
        /// </summary>
        public void ReadIOConfigsSections(bool skipINIValidation = false)
        {
            if (!DataINI.HasSection("IOCONFIGS"))
                return;

            List<INIParser.Section> sL = DataINI.GetSubsections("IOCONFIGS");
            int size = sL.Count;

            // Declaring the parent section without any subsections is an error.
            if (size == 0)
                throw new TICSProException(OnFail + "\r\n" + "[IOCONFIGS] section is defined, but no I/O configs are actually defined.", ExceptionSeverity.Unknown);
            
            // DEFAULT_INTERFACE is required once [IOCONFIGS] exists.
            DefaultInterface = DataINI.GetSection("IOCONFIGS").GetString("DEFAULT_INTERFACE", false);

            Dictionary<string, string> templateData = [];

            bool foundActive = false;

            try
            {
                INIParser.Section section;
                for (int j = 0; j < size; j++)
                {
                    section = sL[j];
                    string configname = section.SubsectionName;

                    string _prot = section.GetString("PROTOCOL", false);
                    // PROTOCOL must name an IOProtocol member. This Enum.TryParse overload is
                    // case-sensitive, so "spi" does not match SPI.
                    if (!Enum.TryParse(_prot, out IOProtocol protocol))
                        throw new TICSProException($"[{section.SectionName}].PROTOCOL = {_prot}; must be known IOProtocol value (SPI | I2C | I3C | uWire | OWI | SMBus).", ExceptionSeverity.Unknown);

                    // Parse frequently used keys out of the section here
                    uint bus = section.GetInteger<uint>("BUS", false);
                    uint busAddress = section.GetInteger<uint>("BUS_ADDRESS", false);
                    // DEFAULT is optional. The first config with DEFAULT = true becomes
                    // ActiveIOConfig, and a second one is an error. If none says true,
                    // ActiveIOConfig keeps its earlier value, initially the empty string.
                    if (section.TryGetBoolean("DEFAULT", out bool isActive))
                    {
                        if (isActive && !foundActive)
                            ActiveIOConfig = configname;
                        else if (isActive)
                            throw new TICSProException($"[{section.SectionName}].DEFAULT = true has been specified multiple times; DEFAULT = true may only be specified once.", ExceptionSeverity.Unknown);
                        foundActive |= isActive;
                    }

                    // COUNT is required and sets how many numbered subsections, [<section>.0] to
                    // [<section>.COUNT-1], are read. The index is appended as a plain number, not
                    // through GetStrIndex.
                    int count = section.GetInteger<int>("COUNT", false);
                    bool usesTemplate = section.GetBoolean("TEMPLATE", true);

                    // With TEMPLATE = true, the keys of [<section>.TEMPLATE] supply defaults for
                    // every numbered entry of this config.
                    if (usesTemplate)
                        templateData = DataINI.GetSection(section.SectionName + ".TEMPLATE").KeyValues;

                    Dictionary<string, string>[] pairs = new Dictionary<string, string>[count];

                    for (int i = 0; i < count; i++)
                    {
                        Dictionary<string, string> pair = [];

                        // Each entry gets its own copy of the template, so overriding a key in one
                        // entry leaves the template and the other entries unchanged. For example,
                        // template CLOCK_RATE=100 and [<section>.1] CLOCK_RATE=400 give entry 1
                        // the value 400 and leave entry 0 at 100 unless [<section>.0] sets its
                        // own.
                        if (usesTemplate)
                            pair = templateData.ToDictionary();

                        foreach (KeyValuePair<string, string> kvp in DataINI.GetSection(section.SectionName + "." + i).KeyValues)
                            pair[kvp.Key] = kvp.Value;

                        pairs[i] = pair;
                    }

                    // The indexer is used rather than Add, so a second config with the same name
                    // replaces the first.
                    IOConfigs[configname] = new IOControllerRoutingEntry(configname, protocol, bus, busAddress, pairs);
                }
            }
            catch (Exception e)
            {
                throw new TICSProException(OnFail + "\r\n" + e.Message, e, ExceptionSeverity.Unknown);
            }
        }

        /// <summary>
        /// Reads every [VARIABLES.&lt;name&gt;] subsection in two passes, like ReadFieldSection.
        /// The first pass builds typed data objects, and the second validates them, turns them into
        /// device variables and publishes them to Python.
        /// </summary>
        public void ReadVariableSection(bool skipINIValidation = false)
        {
            if (!DataINI.HasSubsections("VARIABLES"))
                return;

            List<INIParser.Section> sL = DataINI.GetSubsections("VARIABLES");
            int size = sL.Count;
            if (size == 0)
                throw new TICSProException(OnFail + "[VARIABLES] section is defined but empty; omit the section if unused.", ExceptionSeverity.Unknown);

            VariableData[] variableData = new VariableData[size];
            bool[] hasValues = new bool[size];
            bool[] usesOldStyleTypeKey = new bool[size];

            INIParser.Section section;
            int i;

            try
            {
                for (i = 0; i < size; i++)
                {
                    section = sL[i];
                    string varname = section.SubsectionName;
                    string description = section.GetString("DESCRIPTION", true, "No description provided.");
                    #region Description
                    // The stored description becomes a block with the variable name, a blank line
                    // and the original DESCRIPTION text.
                    StringBuilder _description = new();
                    _description.AppendLine($"Variable Name: {varname}");
                    _description.AppendLine();
                    _description.AppendLine($"Description: {description}");

                    description = _description.ToString();
                    #endregion

                    // TYPE is accepted as the older key name. When present it is used instead of
                    // VARIABLE_TYPE, and error messages quote whichever key was used.
                    usesOldStyleTypeKey[i] = section.HasKey("TYPE");
                    VariableType type = usesOldStyleTypeKey[i] ? section.GetEnum("TYPE", false, VariableType.None) : section.GetEnum("VARIABLE_TYPE", false, VariableType.None);
                    // SAVESTATE defaults to true for every type except Button and Graph.
                    bool defaultSaveState = type is not (VariableType.Button or VariableType.Graph);
                    bool saveState = section.GetBoolean("SAVESTATE", true, defaultSaveState);

                    bool dynamic = section.GetBoolean("DYNAMIC", true);
                    bool hVC = section.HasKey("VALCOUNT");
                    // A variable is a selector when it has VALCOUNT or DYNAMIC = true. A dynamic
                    // selector may omit VALCOUNT, and its items are saved and reloaded through the
                    // SELECTORS sections of config files.
                    hasValues[i] = dynamic || hVC;
                    // altRepr is true when subsections exist below [VARIABLES.<name>].
                    bool altRepr = DataINI.HasSubsections(section.SectionName);
                    if (!hasValues[i])
                    {
                        // Plain variables pick a typed factory by VariableType. Types without a
                        // case here, such as String, Fraction, Graph, Table, Button or None, get
                        // an untyped VariableData.
                        variableData[i] = type switch
                        {
                            VariableType.U8 => NumericVariableData.CreateInteger<byte>(varname, description, type, saveState, section),
                            VariableType.U16 => NumericVariableData.CreateInteger<ushort>(varname, description, type, saveState, section),
                            VariableType.U32 => NumericVariableData.CreateInteger<uint>(varname, description, type, saveState, section),
                            VariableType.U64 => NumericVariableData.CreateInteger<ulong>(varname, description, type, saveState, section),
                            VariableType.U128 => NumericVariableData.CreateInteger<UInt128>(varname, description, type, saveState, section),
                            VariableType.I8 => NumericVariableData.CreateInteger<sbyte>(varname, description, type, saveState, section),
                            VariableType.I16 => NumericVariableData.CreateInteger<short>(varname, description, type, saveState, section),
                            VariableType.I32 => NumericVariableData.CreateInteger<int>(varname, description, type, saveState, section),
                            VariableType.I64 => NumericVariableData.CreateInteger<long>(varname, description, type, saveState, section),
                            VariableType.I128 => NumericVariableData.CreateInteger<Int128>(varname, description, type, saveState, section),
                            VariableType.Half => NumericVariableData.CreateFloat<Half>(varname, description, type, saveState, section),
                            VariableType.Single => NumericVariableData.CreateFloat<float>(varname, description, type, saveState, section),
                            VariableType.Double => NumericVariableData.CreateFloat<double>(varname, description, type, saveState, section),
                            VariableType.BigInt => NumericVariableData.CreateBigInteger(varname, description, type, saveState, section),
                            VariableType.Boolean => NumericVariableData.CreateBoolean(varname, description, type, saveState),
                            _ => new(varname, description, type, saveState)
                        };
                        // Non-selector variables may not have alternate representation
                        // subsections.
                        if (altRepr)
                            throw new TICSProException($"[VARIABLES.{varname}] is not a selector, but alternate selector representation subsections are defined; Non-selector variables may not define alternate representation subsections.", ExceptionSeverity.Unknown);
                    }
                    else
                    {
                        // Selectors support the numeric types plus Fraction, String and Boolean.
                        // Any other type combined with VALCOUNT or DYNAMIC is rejected.
                        variableData[i] = type switch
                        {
                            VariableType.U8 => NumericSelectorVariableData.CreateInteger<byte>(varname, description, type, saveState, dynamic, section),
                            VariableType.U16 => NumericSelectorVariableData.CreateInteger<ushort>(varname, description, type, saveState, dynamic, section),
                            VariableType.U32 => NumericSelectorVariableData.CreateInteger<uint>(varname, description, type, saveState, dynamic, section),
                            VariableType.U64 => NumericSelectorVariableData.CreateInteger<ulong>(varname, description, type, saveState, dynamic, section),
                            VariableType.U128 => NumericSelectorVariableData.CreateInteger<UInt128>(varname, description, type, saveState, dynamic, section),
                            VariableType.I8 => NumericSelectorVariableData.CreateInteger<sbyte>(varname, description, type, saveState, dynamic, section),
                            VariableType.I16 => NumericSelectorVariableData.CreateInteger<short>(varname, description, type, saveState, dynamic, section),
                            VariableType.I32 => NumericSelectorVariableData.CreateInteger<int>(varname, description, type, saveState, dynamic, section),
                            VariableType.I64 => NumericSelectorVariableData.CreateInteger<long>(varname, description, type, saveState, dynamic, section),
                            VariableType.I128 => NumericSelectorVariableData.CreateInteger<Int128>(varname, description, type, saveState, dynamic, section),
                            VariableType.Half => NumericSelectorVariableData.CreateFloat<Half>(varname, description, type, saveState, dynamic, section),
                            VariableType.Single => NumericSelectorVariableData.CreateFloat<float>(varname, description, type, saveState, dynamic, section),
                            VariableType.Double => NumericSelectorVariableData.CreateFloat<double>(varname, description, type, saveState, dynamic, section),
                            VariableType.BigInt => NumericSelectorVariableData.CreateBigInteger(varname, description, type, saveState, dynamic, section),
                            VariableType.Fraction => SelectorVariableData.CreateFraction(varname, description, type, saveState, dynamic, section),
                            VariableType.String => SelectorVariableData.CreateString(varname, description, type, saveState, dynamic, section),
                            VariableType.Boolean => NumericSelectorVariableData.CreateBoolean(varname, description, type, saveState, dynamic, section),
                            _ => throw new TICSProException($"[VARIABLES.{varname}].{(usesOldStyleTypeKey[i] ? "TYPE" : "VARIABLE_TYPE")}={type}, but VALCOUNT or DYNAMIC key is defined; this type may not define a VALCOUNT or DYNAMIC key.", ExceptionSeverity.Unknown),
                        };
                        // Static selectors may have alternate representation subsections; dynamic
                        // ones may not.
                        if (dynamic && altRepr)
                            throw new TICSProException($"[VARIABLES.{varname}].DYNAMIC=True, but alternate selector representation subsections are defined; Dynamic selector variables may not define alternate representation subsections.", ExceptionSeverity.Unknown);
                    }
                }
            }
            catch (Exception e)
            {
                throw new TICSProException(OnFail + "\r\n" + e.Message, e, ExceptionSeverity.Unknown);
            }

            try
            {
                for (i = 0; i < size; i++)
                {
                    VariableData _data = variableData[i];
                    if (!skipINIValidation)
                    {
                        // ValidateVariableDefinition checks names against fields and aliases,
                        // which is why this reader runs after ReadFieldSection. Selector data also
                        // validates its own values.
                        ValidateVariableDefinition(variableData[i], usesOldStyleTypeKey[i]);
                        if (_data is ISelectorVariableDataValidator svd)
                            svd.ValidateData("VARIABLES");
                    }

                    if (!hasValues[i])
                    {
                        // Each cast matches the generic argument the first pass used for that
                        // type, so the two switches must be kept in step when a type is added.
                        // Graph, Table and Button hold no value and become DVControl, and None
                        // reaches the error arm.
                        IDV2 unknownVariablePlaceholder = _data.Type switch
                        {
                            VariableType.U8 => DVFactory.NewInt(this, (NumericVariableData<byte>)_data),
                            VariableType.U16 => DVFactory.NewInt(this, (NumericVariableData<ushort>)_data),
                            VariableType.U32 => DVFactory.NewInt(this, (NumericVariableData<uint>)_data),
                            VariableType.U64 => DVFactory.NewInt(this, (NumericVariableData<ulong>)_data),
                            VariableType.U128 => DVFactory.NewInt(this, (NumericVariableData<UInt128>)_data),
                            VariableType.I8 => DVFactory.NewInt(this, (NumericVariableData<sbyte>)_data),
                            VariableType.I16 => DVFactory.NewInt(this, (NumericVariableData<short>)_data),
                            VariableType.I32 => DVFactory.NewInt(this, (NumericVariableData<int>)_data),
                            VariableType.I64 => DVFactory.NewInt(this, (NumericVariableData<long>)_data),
                            VariableType.I128 => DVFactory.NewInt(this, (NumericVariableData<Int128>)_data),
                            VariableType.BigInt => DVFactory.NewInt(this, (NumericVariableData<BigInteger>)_data),
                            VariableType.Half => DVFactory.NewFloat(this, (NumericVariableData<Half>)_data),
                            VariableType.Single => DVFactory.NewFloat(this, (NumericVariableData<float>)_data),
                            VariableType.Double => DVFactory.NewFloat(this, (NumericVariableData<double>)_data),
                            VariableType.String => DVFactory.NewText(this, _data),
                            VariableType.Fraction => DVFactory.NewFraction(this, _data),
                            VariableType.Boolean => DVFactory.NewInt(this, (NumericVariableData<int>)_data),
                            VariableType.Graph or VariableType.Table or VariableType.Button => new DVControl(this, _data.Name, _data.Description),
                            _ => throw new TICSProException($"[VARIABLES.{_data.Name}].{(usesOldStyleTypeKey[i] ? "TYPE" : "VARIABLE_TYPE")}={_data.Type} - unrecognized non-selector type", ExceptionSeverity.Unknown),
                        };
                        // The variable is published to Python under its name before it is stored,
                        // as fields are.
                        IronPythonManager.AddToScriptScope(unknownVariablePlaceholder, unknownVariablePlaceholder.Name, this);
                        // Dictionary.Add throws on a repeated name, so duplicates stop the load
                        // even when validation is skipped.
                        Variables.Add(unknownVariablePlaceholder.Name, unknownVariablePlaceholder);
                    }
                    else
                    {
                        // Same mapping as above, using the selector factories and the selector
                        // data types.
                        IDV2 unknownVariablePlaceholder = _data.Type switch
                        {
                            VariableType.U8 => DVFactory.NewIntSel(this, (NumericSelectorVariableData<byte>)_data),
                            VariableType.U16 => DVFactory.NewIntSel(this, (NumericSelectorVariableData<ushort>)_data),
                            VariableType.U32 => DVFactory.NewIntSel(this, (NumericSelectorVariableData<uint>)_data),
                            VariableType.U64 => DVFactory.NewIntSel(this, (NumericSelectorVariableData<ulong>)_data),
                            VariableType.U128 => DVFactory.NewIntSel(this, (NumericSelectorVariableData<UInt128>)_data),
                            VariableType.I8 => DVFactory.NewIntSel(this, (NumericSelectorVariableData<sbyte>)_data),
                            VariableType.I16 => DVFactory.NewIntSel(this, (NumericSelectorVariableData<short>)_data),
                            VariableType.I32 => DVFactory.NewIntSel(this, (NumericSelectorVariableData<int>)_data),
                            VariableType.I64 => DVFactory.NewIntSel(this, (NumericSelectorVariableData<long>)_data),
                            VariableType.I128 => DVFactory.NewIntSel(this, (NumericSelectorVariableData<Int128>)_data),
                            VariableType.BigInt => DVFactory.NewIntSel(this, (NumericSelectorVariableData<BigInteger>)_data),
                            VariableType.Half => DVFactory.NewFloatSel(this, (NumericSelectorVariableData<Half>)_data),
                            VariableType.Single => DVFactory.NewFloatSel(this, (NumericSelectorVariableData<float>)_data),
                            VariableType.Double => DVFactory.NewFloatSel(this, (NumericSelectorVariableData<double>)_data),
                            VariableType.String => DVFactory.NewTextSel(this, (SelectorVariableData<string>)_data),
                            VariableType.Fraction => DVFactory.NewFractionSel(this, (SelectorVariableData<(BigInteger Numerator, BigInteger Denominator)>)_data),
                            VariableType.Boolean => DVFactory.NewIntSel(this, (NumericSelectorVariableData<int>)_data),
                            _ => throw new TICSProException($"[VARIABLES.{_data.Name}].{(usesOldStyleTypeKey[i] ? "TYPE" : "VARIABLE_TYPE")}={_data.Type} - unrecognized selector type", ExceptionSeverity.Unknown),
                        };
                        IronPythonManager.AddToScriptScope(unknownVariablePlaceholder, unknownVariablePlaceholder.Name, this);
                        Variables.Add(unknownVariablePlaceholder.Name, unknownVariablePlaceholder);
                    }
                }
            }
            catch (Exception e)
            {
                // As for fields, the message names the subsection being processed when the
                // exception was thrown.
                throw new TICSProException(OnFail + "\r\n" + sL[i].OnError + e.Message, e, ExceptionSeverity.Unknown);
            }
        }

        /// <summary>
        /// Rejects a variable whose name is already taken by a field, an alias or another variable,
        /// or is not pythonic. It also rejects inverted numeric bounds and a Button that saves
        /// state.
        /// </summary>
        private void ValidateVariableDefinition(VariableData d, bool usesOldStyleTypeKey)
        {
            #region Validation

            if (Fields.ContainsKey(d.Name))
                throw new TICSProException($"Cannot define [VARIABLES.{d.Name}]; a field with name \"{d.Name}\" already exists. Variable names must be unique.", ExceptionSeverity.Unknown);
            if (Aliases.TryGetValue(d.Name, out string? existingFieldName))
                throw new TICSProException($"Cannot define [VARIABLES.{d.Name}]; a field with name \"{existingFieldName}\" already defines an alias \"{d.Name}\". Variable names must be unique.", ExceptionSeverity.Unknown);
            if (Variables.ContainsKey(d.Name))
                throw new TICSProException($"Another variable with name \"{d.Name}\" already exists. Variable names must be unique.", ExceptionSeverity.Unknown);
            if (!pythonicIdentifier.IsMatch(d.Name))
                throw new TICSProException($"Variable name \"{d.Name}\" is not a valid pythonic identifier.", ExceptionSeverity.Unknown);

            // Range checking applies only to types after None in the enum whose data exposes
            // numeric bounds. Equal MINIMUM and MAXIMUM are rejected, as is a MINIMUM above
            // MAXIMUM.
            if (d.Type > VariableType.None)
                if (d is INumericVariableDataValidator ivd && !ivd.MinLessThanMax)
                    throw new TICSProException($"[VARIABLES.{d.Name}].MINIMUM={ivd.MinStr} is greater than or equal to MAXIMUM={ivd.MaxStr}. Minimum must be less than Maximum.", ExceptionSeverity.Unknown);

            // SAVESTATE = true is rejected for Button variables, whose SAVESTATE otherwise
            // defaults to false.
            if (d.Type == VariableType.Button && d.SaveState)
                throw new TICSProException($"[VARIABLES.{d.Name}].{(usesOldStyleTypeKey ? "TYPE" : "VARIABLE_TYPE")}={d.Type}, and SAVESTATE=True; you can't save a button.", ExceptionSeverity.Unknown);
            
            #endregion
        }

        /// <summary>
        /// Reads the [NVM] ranges, optional [NVM.PAGES], and [NVM.FIELDS.&lt;name&gt;] subsections.
        /// It validates them when asked, builds the NVM model, and defines a Python class NVMPAGES
        /// with one attribute per page. NVM stays null when the section is absent.
        /// </summary>
        private void ReadNVMSection(bool skipINIValidation = false)
        {
            if (!DataINI.TryGetSection("NVM", out INIParser.Section section))
            {
                NVM = null;
                return;
            }

            uint[] address;
            ulong[]? rowcount;
            uint[]? end, dataSize;
            string[] nvmPageNames; 
            uint[] nvmPageValues;
            string[] nvmFieldName;
            uint[][] nvmAddress;
            uint[][] nvmMapOffset;
            uint[][] nvmFieldOffset;
            uint[][] nvmWidth;
            uint[][] nvmPage;

            // iter is a shared position counter, used first for pages and reset for fields.
            int iter = 0;
            try
            {
                if (section.HasKey("ADDRESS"))
                    address = section.GetIntegerArray<uint>("ADDRESS");
                else
                    address = section.GetIntegerArray<uint>("ADDRESS_START");

                if (section.HasKey("ROWCOUNT"))
                {
                    rowcount = section.GetIntegerArray<ulong>("ROWCOUNT");
                    end = null;
                }
                else
                {
                    rowcount = null;
                    end = section.GetIntegerArray<uint>("ADDRESS_STOP");
                }

                dataSize = section.GetIntegerArray<uint>("DATASIZE");

                if (DataINI.TryGetSection("NVM.PAGES", out INIParser.Section pagesSection))
                {
                    // Each [NVM.PAGES] key is a page name and its value a 1-based page number,
                    // stored as a one-hot mask: 0 stays 0, 1 becomes 1, 2 becomes 2, 3 becomes 4
                    // and 4 becomes 8.
                    nvmPageNames = new string[pagesSection.Count];
                    nvmPageValues = new uint[pagesSection.Count];
                    foreach (string pageKey in pagesSection.GetKeys())
                    {
                        nvmPageNames[iter] = pageKey;
                        int pageVal = pagesSection.GetInteger(pageKey, false, 0);
                        nvmPageValues[iter] = (pageVal == 0) ? 0 : ((uint)1 << (pageVal - 1));
                        iter++;
                    }
                }
                else
                {
                    // Without a pages section there is a single page named BASE with value 0.
                    nvmPageNames = ["BASE"];
                    nvmPageValues = [0];
                }

                // NVM.FIELDS subsections are optional. With none, every field array has length 0
                // and the loop below does nothing.
                int numFields = DataINI.Subsections.TryGetValue("NVM.FIELDS", out List<INIParser.Section>? fields) ? fields.Count : 0;

                nvmFieldName = new string[numFields];
                nvmAddress = new uint[numFields][];
                nvmMapOffset = new uint[numFields][];
                nvmWidth = new uint[numFields][];
                nvmFieldOffset = new uint[numFields][];
                nvmPage = new uint[numFields][];


                iter = 0;
                foreach (INIParser.Section s in fields ?? new List<INIParser.Section>())
                {
                    nvmFieldName[iter] = s.SubsectionName;
                    nvmAddress[iter] = s.GetIntegerArray<uint>("ADDRESS");
                    nvmMapOffset[iter] = s.GetIntegerArray<uint>("MAPOFFSET");
                    nvmFieldOffset[iter] = s.GetIntegerArray<uint>("FIELDOFFSET");
                    nvmWidth[iter] = s.GetIntegerArray<uint>("WIDTH");
                    // size is the number of spans, taken from WIDTH, and sizes the default PAGE
                    // array.
                    int size = nvmWidth[iter].Length;
                    // PAGE uses the same encoding as [NVM.PAGES], per span: 0 stays 0 and n
                    // becomes 1 << (n-1). When PAGE is missing, every span is on page 0.
                    if (s.HasKey("PAGE"))
                    {
                        int[] _nvmPage = s.GetIntegerArray<int>("PAGE");
                        nvmPage[iter] = new uint[_nvmPage.Length];
                        for (int i = 0; i < _nvmPage.Length; i++)
                        {
                            if (_nvmPage[i] != 0)
                                nvmPage[iter][i] = (uint)1 << (_nvmPage[i] - 1);
                        }
                    }
                    else
                    {
                        nvmPage[iter] = new uint[size];
                    }
                    iter++;
                }
            }
            catch (Exception e)
            {
                throw new TICSProException(OnFail + "\r\n" + e.Message, e, ExceptionSeverity.Unknown);
            }

            try
            {
                // Validation needs Fields and Variables to be complete, because an NVM field may
                // bind to either one by name.
                if (!skipINIValidation)
                    ValidateNVM(address, rowcount, end, dataSize,
                        nvmPageNames, nvmPageValues, nvmFieldName, nvmAddress, nvmMapOffset, nvmFieldOffset, nvmWidth, nvmPage);

                // The NVM object is constructed first, and its fields are created on it in a
                // separate call.
                NVM = new NVM(this, address, rowcount, end, dataSize, nvmPageNames, nvmPageValues);
                NVM.CreateNVMFields(nvmFieldName, nvmAddress, nvmMapOffset, nvmFieldOffset, nvmWidth, nvmPage);

                // no __slots__: Python refuses slot names that are also class variables
                string enumScript = "class NVMPAGES(object):\r\n";
                // Each page becomes a class attribute holding its mask. Pages BASE=0 and P2 with
                // page number 2 give the lines "    BASE = 0" and "    P2 = 2" under the class
                // header, so page names must be valid Python identifiers, which ValidateNVM
                // checks.
                for (int i = 0; i < nvmPageNames.Length; i++)
                    enumScript += $"    {nvmPageNames[i]} = {nvmPageValues[i]}\r\n";
                IronPythonManager.RunScript(enumScript, this);
            }
            catch (Exception e)
            {
                throw new TICSProException(OnFail + "\r\n" + e.Message, e, ExceptionSeverity.Unknown);
            }
        }

        /// <summary>
        /// Checks the NVM address map, the page names and values, and every NVM field span. The
        /// tuple nvm holds the ranges, with end filled in from ROWCOUNT when that form was used.
        /// </summary>
        private void ValidateNVM(uint[] address, ulong[]? rowcount, uint[]? end, uint[] dataSize,
            string[] enumNames, uint[] enumValues,
            string[] nvmFieldName, uint[][] nvmAddress, uint[][] nvmMapOffset, uint[][] nvmFieldOffset, uint[][] nvmWidth, uint[][] nvmPage)
        {
            #region Validation
            (uint[] address, uint[] end, uint[] dataSize) nvm = (address, end, dataSize);

            string OnFail2 = OnFail + "\r\n[NVM] section: ";

            // ROWCOUNT form: ranges must be listed in ascending order without gaps. With ADDRESS
            // 0,16 and ROWCOUNT 16,8, range 1 starts at 0+16=16 as required, and the computed ends
            // are 15 and 23.
            if (rowcount is not null)
            {
                if (nvm.address.Length != rowcount.Length || nvm.address.Length != nvm.dataSize.Length)
                    throw new TICSProException(OnFail2 + "Length mismatch in ADDRESS, ROWCOUNT, and DATASIZE keys.", ExceptionSeverity.Unknown);
                if (nvm.address.Length == 0)
                    throw new TICSProException(OnFail2 + "Length of ADDRESS, ROWCOUNT, and DATASIZE keys must be > 0.", ExceptionSeverity.Unknown);

                for (int i = 0; i < nvm.address.Length; i++)
                {
                    if (rowcount[i] == 0)
                        throw new TICSProException($"{OnFail2}ROWCOUNT[{i}]=0; ROWCOUNT values must be > 0.", ExceptionSeverity.Unknown);
                    // The sum is computed as ulong because rowcount is ulong, so an end beyond
                    // 2^32-1 is caught instead of wrapping.
                    if ((nvm.address[i] + rowcount[i] - 1) > UInt32.MaxValue)
                        throw new TICSProException($"{OnFail2}ADDRESS[{i}]={nvm.address[i]} + ROWCOUNT[{i}]={rowcount[i]} - 1 >= 2^32; highest allowed address is currently 2^32-1.", ExceptionSeverity.Unknown);

                    if (i > 0 && nvm.address[i - 1] + rowcount[i - 1] != nvm.address[i])
                        throw new TICSProException($"{OnFail2}ADDRESS[{i}] != ADDRESS[{i - 1}] + ROWCOUNT[{i - 1}]; Structural address space definition must be continuous.", ExceptionSeverity.Unknown);

                    if (nvm.dataSize[i] == 0)
                        throw new TICSProException($"{OnFail2}DATASIZE[{i}]={nvm.dataSize[i]}; DATASIZE values must be > 0.", ExceptionSeverity.Unknown);
                    // DATASIZE must be between 1 and 32 bits for each NVM range.
                    if (nvm.dataSize[i] > 32)
                        throw new TICSProException($"{OnFail2}DATASIZE[{i}]={nvm.dataSize[i]}; DATASIZE > 32 is unsupported.", ExceptionSeverity.Unknown);
                }

                // From here on, both forms share nvm.end, so the checks below use one
                // representation.
                nvm.end = new uint[nvm.address.Length];

                for (int i = 0; i < nvm.address.Length; i++)
                    nvm.end[i] = (UInt32)(nvm.address[i] + (rowcount[i] - 1));

            }
            else if (nvm.end is not null)
            {
                // ADDRESS_STOP form: each stop is inclusive and must not be below its start. Order
                // and gaps are checked after sorting, below.
                if (nvm.address.Length != nvm.end.Length || nvm.address.Length != nvm.dataSize.Length)
                    throw new TICSProException(OnFail2 + "Length mismatch in ADDRESS_START, ADDRESS_STOP, and DATASIZE keys.", ExceptionSeverity.Unknown);
                if (nvm.address.Length == 0)
                    throw new TICSProException(OnFail2 + "Length of ADDRESS_START, ADDRESS_STOP, and DATASIZE keys must be > 0.", ExceptionSeverity.Unknown);

                for (int i = 0; i < nvm.address.Length; i++)
                {
                    if (nvm.end[i] < nvm.address[i])
                        throw new TICSProException($"{OnFail2}ADDRESS_START[{i}]={nvm.address[i]} must be ≤ ADDRESS_STOP[{i}]={nvm.end[i]}.", ExceptionSeverity.Unknown);
                    if (nvm.dataSize[i] == 0)
                        throw new TICSProException($"{OnFail2}DATASIZE[{i}]={nvm.dataSize[i]}; DATASIZE values must be > 0.", ExceptionSeverity.Unknown);
                    if (nvm.dataSize[i] > 32)
                        throw new TICSProException($"{OnFail2}DATASIZE[{i}]={nvm.dataSize[i]}; DATASIZE > 32 is unsupported.", ExceptionSeverity.Unknown);
                }
            }
            else
                throw new TICSProException(OnFail2 + "Neither ROWCOUNT nor ADDRESS_STOP are present.", ExceptionSeverity.Unknown);

            // Ranges are sorted by start, and each must begin right after the previous one ends,
            // so the map has neither gaps nor overlaps in either form. Starts 16,0 with stops
            // 23,15 sort into 0-15 and 16-23, which passes.
            var unorderedAddr = nvm.address.Select((a, i) => new { Start = nvm.address[i], Stop = nvm.end[i], Size = nvm.dataSize[i] });
            var orderedAddr = unorderedAddr.OrderBy(x => x.Start).ToArray();

            for (int i = 0; i < orderedAddr.Length; i++)
            {
                if (orderedAddr[i].Size == 0)
                    throw new TICSProException($"{OnFail2}DATASIZE[{i}]={orderedAddr[i].Size}; DATASIZE values must be > 0.", ExceptionSeverity.Unknown);
                if (orderedAddr[i].Size > 32)
                    throw new TICSProException($"{OnFail2}DATASIZE[{i}]={orderedAddr[i].Size}; DATASIZE > 32 is unsupported.", ExceptionSeverity.Unknown);
                int j = i - 1;
                if (j >= 0 && orderedAddr[j].Stop + 1 != orderedAddr[i].Start)
                {
                    if (rowcount is not null)
                        throw new TICSProException($"{OnFail2}ADDRESS[{i}]={orderedAddr[i].Start} is not the next continuous address after the previous address span defined by ADDRESS[{j}]={orderedAddr[j].Start} and ROWCOUNT[{j}]={orderedAddr[j].Stop + 1} (stop address: {orderedAddr[j].Stop}); Structural address space definition must be continuous.", ExceptionSeverity.Unknown);
                    else
                        throw new TICSProException($"{OnFail2}ADDRESS_START[{i}]={orderedAddr[i].Start} is not the next continuous address after the previous address span defined by ADDRESS_START[{j}]={orderedAddr[j].Start} and ADDRESS_STOP[{j}]={orderedAddr[j].Stop}; Structural address space definition must be continuous.", ExceptionSeverity.Unknown);
                }
            }


            OnFail2 = OnFail + "\r\n[NVM.PAGES] section: ";

            // Page names must be pythonic identifiers and page masks must be distinct. TryAdd
            // fails on the second name that uses a value already taken.
            Dictionary<uint, string> definedEnums = [];
            for (int i = 0; i < enumNames.Length; i++)
            {
                if (!pythonicIdentifier.IsMatch(enumNames[i]))
                    throw new TICSProException($"{OnFail2}Key \"{enumNames[i]}\" is not a valid pythonic identifier. Key names must be valid pythonic identifiers.", ExceptionSeverity.Unknown);
                if (!definedEnums.TryAdd(enumValues[i], enumNames[i]))
                    throw new TICSProException($"{OnFail2}{enumNames[i]}={enumValues[i]} is a repeated value of {definedEnums[enumValues[i]]} key; all values must be unique.", ExceptionSeverity.Unknown);

            }

            OnFail2 = OnFail + $"\r\n[NVM.FIELDS.";

            for (int i = 0; i < nvmFieldName.Length; i++)
            {
                if (!pythonicIdentifier.IsMatch(nvmFieldName[i]))
                    throw new TICSProException($"{OnFail2}{nvmFieldName[i]}] section: Field name \"{nvmFieldName[i]}\" is not a valid pythonic identifier.", ExceptionSeverity.Unknown);
                // Each field's five arrays need one entry per span.
                if (nvmAddress[i].Length != nvmMapOffset[i].Length || nvmAddress[i].Length != nvmWidth[i].Length || nvmAddress[i].Length != nvmFieldOffset[i].Length || nvmAddress[i].Length != nvmPage[i].Length)
                    throw new TICSProException($"{OnFail2}{nvmFieldName[i]}] section: Mismatched array lengths for keys ADDRESS ({nvmAddress[i].Length}), MAPOFFSET ({nvmMapOffset[i].Length}), FIELDOFFSET ({nvmFieldOffset[i].Length}), WIDTH ({nvmWidth[i].Length}), and PAGE ({nvmPage[i].Length}).", ExceptionSeverity.Unknown);

                uint nvmFieldWidth;
                string nvmFieldType;

                // An NVM field may shadow a register field with the same name, whose total width
                // then bounds FIELDOFFSET + WIDTH. It may instead shadow a U64 variable, whose
                // range sets the width. Any other name is a standalone NVM register allowed 64
                // bits.
                if (Fields.TryGetValue(nvmFieldName[i], out IMappedField? nvmField))
                {
                    nvmFieldType = "field";
                    nvmFieldWidth = nvmField.RegisterMapping.TotalWidth;
                }
                else if (Variables.TryGetValue(nvmFieldName[i], out IDV2? dv))
                {
                    // Only variables exposed as IDV2Numeric<ulong> may be shadowed, and their
                    // minimum must be 0.
                    if (dv is not IDV2Numeric<ulong> ivd)
                        throw new TICSProException($"{OnFail2}{nvmFieldName[i]}] section: name matches a variable, but variable TYPE is not U64; NVM fields may only shadow variables of type U64.", ExceptionSeverity.Unknown);
                    if (ivd.MinValue != 0)
                        throw new TICSProException($"{OnFail2}{nvmFieldName[i]}] section: numeric variable binding requires [VARIABLES.{nvmFieldName[i]}].MINVALUE == 0.", ExceptionSeverity.Unknown);
                    // The width is the bit count of MaxValue: the loop stops at the first n with
                    // MaxValue < 2^n, so 255 gives 8 and 256 gives 9. The check below then
                    // requires MaxValue to be all ones in that width, so 255 passes and 200 fails.
                    int nvmFieldWidthInteger = 0;
                    while (nvmFieldWidthInteger < 64 && ivd.MaxValue >= (ulong)1 << nvmFieldWidthInteger)
                        nvmFieldWidthInteger++;
                    nvmFieldWidth = (uint)nvmFieldWidthInteger;
                    if (nvmFieldWidthInteger == 64 && ivd.MaxValue != UInt64.MaxValue || (((long)1 << nvmFieldWidthInteger) - 1) != (long)ivd.MaxValue)
                        throw new TICSProException($"{OnFail2}{nvmFieldName[i]}] section: numeric variable binding requires [VARIABLES.{nvmFieldName[i]}].MAXVALUE == 2^SUM(WIDTH)-1.", ExceptionSeverity.Unknown);
                    nvmFieldType = "variable";
                }
                else
                {
                    nvmFieldWidth = 64;
                    nvmFieldType = "NVM register";
                }


                for (int j = 0; j < nvmAddress[i].Length; j++)
                {
                    #region Validation

                    if (nvmWidth[i][j] == 0)
                        throw new TICSProException($"{OnFail2}{nvmFieldName[i]}] section: WIDTH[{j}]=0; value must be > 0.", ExceptionSeverity.Unknown);
                    // k is the NVM range that contains the span's address. That range's DATASIZE
                    // then bounds MAPOFFSET and MAPOFFSET + WIDTH, as for register fields.
                    int k = 0;
                    while (k < nvm.address.Length && !(nvm.address[k] <= nvmAddress[i][j] && nvmAddress[i][j] <= nvm.end[k]))
                        k++;
                    if (k == nvm.address.Length)
                        throw new TICSProException($"{OnFail2}{nvmFieldName[i]}] section: ADDRESS[{j}]={nvmAddress[i][j]} value is outside of defined address range(s) in the NVM map.", ExceptionSeverity.Unknown);

                    uint ds = nvm.dataSize[k];
                    if (nvmMapOffset[i][j] >= ds)
                        throw new TICSProException($"{OnFail2}{nvmFieldName[i]}] section: MAPOFFSET[{j}]={nvmMapOffset[i][j]}; value exceeds data width ({ds} bits) of NVM address ADDRESS[{j}]={nvmAddress[i][j]}.", ExceptionSeverity.Unknown);

                    if ((nvmMapOffset[i][j] + nvmWidth[i][j]) > ds)
                        throw new TICSProException($"{OnFail2}{nvmFieldName[i]}] section: MAPOFFSET[{j}]={nvmMapOffset[i][j]} + WIDTH[{j}]={nvmWidth[i][j]} = {nvmMapOffset[i][j] + nvmWidth[i][j]}; value exceeds data width ({ds} bits) of NVM address ADDRESS[{j}]={nvmAddress[i][j]}.", ExceptionSeverity.Unknown);

                    // FIELDOFFSET + WIDTH must fit the linked width. For example, 60 + 8 = 68
                    // exceeds the 64 bits of a standalone NVM register.
                    if ((nvmFieldOffset[i][j] + nvmWidth[i][j]) > nvmFieldWidth)
                        throw new TICSProException($"{OnFail2}{nvmFieldName[i]}] section: FIELDOFFSET[{j}]={nvmFieldOffset[i][j]} + WIDTH[{j}]={nvmWidth[i][j]} = {nvmFieldOffset[i][j] + nvmWidth[i][j]}; value exceeds linked {nvmFieldType} width ({nvmFieldWidth} bits).", ExceptionSeverity.Unknown);

                    // Each span's page mask must be one of the values from [NVM.PAGES]. With the
                    // default BASE page, only 0 is accepted.
                    if (!definedEnums.ContainsKey(nvmPage[i][j]))
                        throw new TICSProException($"{OnFail2}{nvmFieldName[i]}] section: PAGE[{j}]={((nvmPage[i][j] == 0) ? 0 : (uint)Math.Log2(nvmPage[i][j]))} is not one of the values defined in the [NVM.PAGES] section. This must be the value of the enum.", ExceptionSeverity.Unknown);

                    // We've already validated FIELDOFFSET so no need for bounds checking
                    for (int l = j + 1; l < nvmAddress[i].Length; l++)
                    {
                        // Spans of the same field on the same page must use different field bits.
                        // The test asks whether span j's first or last bit falls inside span l:
                        // bits 0-3 (FIELDOFFSET 0, WIDTH 4) and bits 2-5 (FIELDOFFSET 2, WIDTH 4)
                        // clash because bit 3 lies in 2-5.
                        if (nvmPage[i][j] == nvmPage[i][l])
                        {
                            uint jStart = nvmFieldOffset[i][j]; // inclusive
                            uint jStop = jStart + (nvmWidth[i][j] - 1); // inclusive
                            uint lStart = nvmFieldOffset[i][l]; // inclusive
                            uint lStop = lStart + (nvmWidth[i][l] - 1); // inclusive

                            if (lStart <= jStart && jStart <= lStop)
                                throw new TICSProException($"{OnFail2}{nvmFieldName[i]}] section: FIELDOFFSET[{j}]={jStart} is contained within the span defined by column {l} (FIELDOFFSET[{l}]={lStart}, WIDTH[{l}]={nvmWidth[i][l]}). NVM Field spans in the same page must be non-overlapping.", ExceptionSeverity.Unknown);
                            else if (lStart <= jStop && jStop <= lStop)
                                throw new TICSProException($"{OnFail2}{nvmFieldName[i]}] section: FIELDOFFSET[{j}]={jStart} + WIDTH[{j}]={nvmWidth[i][j]} - 1 (i.e. the MSB of the field span, {jStop}), is contained within the span defined by column {l} (FIELDOFFSET[{l}]={lStart}, WIDTH[{l}]={nvmWidth[i][l]}). NVM Field spans in the same page must be non-overlapping.", ExceptionSeverity.Unknown);

                        }
                    }
                    #endregion
                }
            }
            // Second pass, over the physical bits. Spans that share an NVM address, whether in the
            // same field or in different fields, are tested with the same endpoint check on
            // MAPOFFSET and WIDTH. OnFail2 still carries the "[NVM.FIELDS." prefix set before the
            // loop above.
            for (int i = 0; i < nvmFieldName.Length; i++)
            {
                for (int j = 0; j < nvmAddress[i].Length; j++)
                {
                    uint jStart = nvmMapOffset[i][j]; // inclusive
                    uint jStop = jStart + (nvmWidth[i][j] - 1); // inclusive
                    for (int l = j + 1; l < nvmAddress[i].Length; l++)
                    {
                        // Within one field, only later spans are compared, so each pair is tested
                        // once.
                        if (nvmAddress[i][j] == nvmAddress[i][l]) // Address equal edge case - intra-field check
                        {
                            uint lStart = nvmMapOffset[i][l];
                            uint lStop = lStart + (nvmWidth[i][l] - 1);
                            if (lStart <= jStart && jStart <= lStop)
                                throw new TICSProException($"{OnFail2}{nvmFieldName[i]}] section: MAPOFFSET[{j}]={jStart} is contained within the span defined by column {l} (MAPOFFSET[{l}]={lStart}, WIDTH[{l}]={nvmWidth[i][l]}). Spans in the same NVM address must be non-overlapping.", ExceptionSeverity.Unknown);
                            else if (lStart <= jStop && jStop <= lStop)
                                throw new TICSProException($"{OnFail2}{nvmFieldName[i]}] section: MAPOFFSET[{j}]={jStart} + WIDTH[{j}]={nvmWidth[i][j]} - 1 (i.e. the MSB of the span, {jStop}), is contained within the span defined by column {l} (MAPOFFSET[{l}]={lStart}, WIDTH[{l}]={nvmWidth[i][l]}). Spans in the same NVM address must be non-overlapping.", ExceptionSeverity.Unknown);
                        }
                    }
                    // Only fields after i are compared, so each pair of fields is tested once.
                    for (int l = i + 1; l < nvmFieldName.Length; l++)
                    {
                        for (int k = 0; k < nvmAddress[l].Length; k++)
                        {
                            // Field A with MAPOFFSET 0, WIDTH 8 and field B with MAPOFFSET 4,
                            // WIDTH 8 at the same address clash, because A's last bit 7 lies in
                            // B's span 4-11.
                            if (nvmAddress[i][j] == nvmAddress[l][k]) // Address equal edge case - inter-field check
                            {
                                uint kStart = nvmMapOffset[l][k];
                                uint kStop = kStart + (nvmWidth[l][k] - 1);
                                if (kStart <= jStart && jStart <= kStop)
                                    throw new TICSProException($"{OnFail2}{nvmFieldName[i]}] section: MAPOFFSET[{j}]={jStart} is contained within the span defined by [NVM.FIELDS.{nvmFieldName[l]}] section, column {k} (MAPOFFSET[{k}]={kStart}, WIDTH[{k}]={nvmWidth[l][k]}). Spans in the same NVM address must be non-overlapping.", ExceptionSeverity.Unknown);
                                else if (kStart <= jStop && jStop <= kStop)
                                    throw new TICSProException($"{OnFail2}{nvmFieldName[i]}] section: MAPOFFSET[{j}]={jStart} + WIDTH[{j}]={nvmWidth[i][j]} - 1 (i.e. the MSB of the span, {jStop}), is contained within the span defined by [NVM.FIELDS.{nvmFieldName[l]}] section, column {k} (MAPOFFSET[{k}]={kStart}, WIDTH[{k}]={nvmWidth[l][k]}). Spans in the same NVM address must be non-overlapping.", ExceptionSeverity.Unknown);
                            }
                        }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Collects one ContentHostFileData per distinct FILE value referenced by [FLEXPANELS],
        /// every [FRAMEGROUPS.&lt;group&gt;] subsection and the whole [PAGETREE] tree. Each is
        /// keyed by the FILE string and constructed with the device directory.
        /// </summary>
        internal Dictionary<string, ContentHostFileData> ReadContentHostFileData()
        {
            //Used to create a cache of ContentHostFileData; this prevents re-reading the same scripts/control definitions for the same file in case the file is used in multiple places
            string devicePath = DeviceInfo.DeviceDirectory;
            Dictionary<string, ContentHostFileData> fileData = [];

            // Walks one page tree section and then, recursively, each of its INI subsections, so
            // the files of nested pages are collected too.
            void CheckPageTreeSection(INIParser.Section section)
            {
                int count = section.GetInteger<int>("COUNT", false);
                for (int i = 0; i < count; i++)
                {
                    string suffix = INIParser.INIUtilities.GetStrIndex(i);
                    // Missing or empty FILE keys are skipped, and a FILE already in the cache is
                    // not read again.
                    if (section.TryGetString("FILE" + suffix, out string file) && !string.IsNullOrEmpty(file) && !fileData.ContainsKey(file))
                        fileData.Add(file, new ContentHostFileData(file, devicePath));
                }
                if (DataINI.TryGetSubsections(section.SectionName, out var subsections))
                    foreach (var ss in subsections)
                        CheckPageTreeSection(ss);
            }

            if (DataINI.TryGetSection("FLEXPANELS", out INIParser.Section flexPanelsSection))
            {
                int size = flexPanelsSection.GetInteger<int>("COUNT", false);
                for (int i = 0; i < size; i++)
                {
                    string suffix = INIParser.INIUtilities.GetStrIndex(i);
                    if (flexPanelsSection.TryGetString("FILE" + suffix, out string file) && !string.IsNullOrEmpty(file) && !fileData.ContainsKey(file))
                        fileData.Add(file, new ContentHostFileData(file, devicePath));
                }
            }
            if (DataINI.TryGetSubsections("FRAMEGROUPS", out var subsections0))
            {
                foreach (var section in subsections0)
                {
                    int size = section.GetInteger<int>("COUNT", false);
                    for (int i = 0; i < size; i++)
                    {
                        string suffix = INIParser.INIUtilities.GetStrIndex(i);
                        if (section.TryGetString("FILE" + suffix, out string file) && !string.IsNullOrEmpty(file) && !fileData.ContainsKey(file))
                            fileData.Add(file, new ContentHostFileData(file, devicePath));
                    }
                }
            }
            if (DataINI.TryGetSection("PAGETREE", out INIParser.Section pageTreeSection))
            {
                CheckPageTreeSection(pageTreeSection);
            }

            return fileData;
        }

        /// <summary>
        /// Creates one definition per [FLEXPANELS] index and returns them keyed by unique ID, while
        /// also filling FlexPanels keyed by name. A present section must have COUNT of at least 1.
        /// </summary>
        private Dictionary<string, ContentHostDefinition> ReadFlexPanelDefinitions(Dictionary<string, ContentHostFileData> fileData)
        {
            Dictionary<string, ContentHostDefinition> panelsByID = [];

            if (!DataINI.TryGetSection("FLEXPANELS", out INIParser.Section section))
                return panelsByID;

            int N = section.GetInteger("COUNT", false, 0);
            if (N <= 0)
                throw new TICSProException($"[{section.SectionName}].COUNT={N}; count must be > 0.", ExceptionSeverity.Unknown);

            for (int ordinal = 0; ordinal < N; ordinal++)
            {
                ContentHostDefinition flexPanel = new(Name, section, ordinal, ContentHostType.FlexPanel, fileData);
                // TryAdd fails when two entries produce the same unique ID, and the message cites
                // both NAME keys.
                if (!panelsByID.TryAdd(flexPanel.UniqueID, flexPanel))
                    throw new TICSProException("Duplicate [FLEXPANELS].NAMExx key detected:" + "\r\n- " + flexPanel.GetError("NAME") + "\r\n- " + panelsByID[flexPanel.UniqueID].GetError("NAME"), ExceptionSeverity.Unknown);
                // Dictionary.Add throws on a repeated panel name.
                FlexPanels.Add(flexPanel.Name, flexPanel);
            }
            return panelsByID;
        }
        /// <summary>
        /// Each [FRAMEGROUPS.&lt;group&gt;] subsection becomes an ordered frame array in Frames.
        /// The returned dictionary indexes the frames of all groups by unique ID.
        /// </summary>
        private Dictionary<string, ContentHostDefinition> ReadFrameGroupDefinitions(Dictionary<string, ContentHostFileData> fileData)
        {
            Dictionary<string, ContentHostDefinition> panelsByID = [];

            if (!DataINI.TryGetSubsections("FRAMEGROUPS", out var sections))
                return panelsByID;

            foreach (var section in sections)
            {
                int N = section.GetInteger("COUNT", false, 0);
                if (N <= 0)
                    throw new TICSProException($"[{section.SectionName}].COUNT={N}; count must be > 0.", ExceptionSeverity.Unknown);

                ContentHostDefinition[] frameGroup = new ContentHostDefinition[N];

                for (int ordinal = 0; ordinal < N; ordinal++)
                {
                    frameGroup[ordinal] = new ContentHostDefinition(Name, section, ordinal, ContentHostType.FrameGroup, fileData);

                    // IDs are compared within the group first so the message can cite both keys.
                    // panelsByID.Add then throws if the same ID appears in another group.
                    for (int j = 0; j < ordinal; j++)
                    {
                        if (frameGroup[ordinal].UniqueID == frameGroup[j].UniqueID)
                            throw new TICSProException("Duplicate frame group identifier detected:" + "\r\n- " + frameGroup[ordinal].GetError("NAME") + "\r\n- " + frameGroup[j].GetError("NAME"), ExceptionSeverity.Unknown);
                    }
                    panelsByID.Add(frameGroup[ordinal].UniqueID, frameGroup[ordinal]);
                }

                Frames.Add(section.SubsectionName, frameGroup);
            }

            return panelsByID;
        }

        /// <summary>
        /// StartPage is assigned on every normal return.
        /// </summary>
        [MemberNotNull(nameof(StartPage))]
        private Dictionary<string, ContentHostDefinition> ReadPageTreeDefinitions(Dictionary<string, ContentHostFileData> fileData)
        {
            Dictionary<string, ContentHostDefinition> pagesByID = [];

            // Reads COUNT pages of one section, with COUNT defaulting to 0. A page whose
            // [<section>.<page name>] section exists gets its children read the same way. All IDs
            // share one dictionary, so a duplicate anywhere in the tree is an error.
            ContentHostDefinition[] ReadPageTreeSection(INIParser.Section section)
            {
                int N = section.GetInteger("COUNT", false, 0);
                ContentHostDefinition[] pages = new ContentHostDefinition[N];
                for (int ordinal = 0; ordinal < N; ordinal++)
                {
                    pages[ordinal] = new ContentHostDefinition(Name, section, ordinal, ContentHostType.PageTree, fileData);
                    if (!pagesByID.TryAdd(pages[ordinal].UniqueID, pages[ordinal]))
                        throw new TICSProException("Duplicate page tree identifier detected:" + "\r\n- " + pages[ordinal].GetError("NAME") + "\r\n- " + pagesByID[pages[ordinal].UniqueID].GetError("NAME"), ExceptionSeverity.Unknown);
                    if (DataINI.TryGetSection(section.SectionName + "." + pages[ordinal].Name, out INIParser.Section childSection))
                        pages[ordinal].Children = ReadPageTreeSection(childSection);
                }
                return pages;
            }

            // The fixed pages come first, in the order CreatePages counts them
            List<ContentHostDefinition> pageTree = [];
            if (RegMap is not null && Fields.Count > 0)
                pageTree.Add(new ContentHostDefinition(Name, "__USERCONTROLS__", "User Controls", "Every field of the device, grouped by register.", []));
            if (RegMap is not null)
                pageTree.Add(new ContentHostDefinition(Name, "__RAWREGISTERS__", "Raw Registers", "The device's register map.", []));

            // fixedPages is 0, 1 or 2 and marks where the INI-defined pages begin.
            int fixedPages = pageTree.Count;
            string startPage = null;
            if (DataINI.TryGetSection("PAGETREE", out INIParser.Section pageTreeSection))
            {
                pageTree.AddRange(ReadPageTreeSection(pageTreeSection));
                startPage = pageTreeSection.GetString("START_PAGE", true, null);
            }
            PageTree = [.. pageTree];

            // Without START_PAGE, the start page is the first INI-defined page, else the first
            // built-in page, else the device name. With User Controls, Raw Registers and a top
            // page Main, it is Main's ID; with only the built-in pages, it is the User Controls
            // entry's ID.
            StartPage = startPage ?? PageTree.Skip(fixedPages).Concat(PageTree).FirstOrDefault()?.UniqueID ?? Name;
            // An explicit START_PAGE must equal the UniqueID of a page at any depth of the tree.
            if (startPage is not null && !InPageTreeRecursively(PageTree, startPage))
                throw new TICSProException($"[PAGETREE].START_PAGE={startPage} is not the automation name of a page in the page tree.", ExceptionSeverity.Unknown);

            return pagesByID;
        }

        private void ValidateContentHostDefinitions(
          Dictionary<string, ContentHostDefinition> flexPanelDefinitions,
          Dictionary<string, ContentHostDefinition> frameGroupDefinitions,
          Dictionary<string, ContentHostDefinition> pageTreeDefinitions)
        {
            //             uniqueness constraints:
            //             - FlexPanelDefinition and FrameGroup must have mutually exclusive unique IDs.
            //             - Every ContentHostDefinition must have a name unique to all other ContentHostDefinitions, Fields, Variables, and GPIOs.
            foreach (ContentHostDefinition d in flexPanelDefinitions.Values)
            {
                // A flex panel's unique ID may not also be a frame's or a page's ID.
                if (frameGroupDefinitions.TryGetValue(d.UniqueID, out var other))
                    throw new TICSProException($"{d.GetError("NAME")} conflicts with {other.GetError("NAME")} - both share unique dotted path {d.UniqueID}.", ExceptionSeverity.Unknown);
                if (pageTreeDefinitions.TryGetValue(d.UniqueID, out other))
                    throw new TICSProException($"{d.GetError("NAME")} conflicts with {other.GetError("NAME")} - both share unique dotted path {d.UniqueID}.", ExceptionSeverity.Unknown);
            }

            foreach (ContentHostDefinition d in frameGroupDefinitions.Values)
            {
                if (pageTreeDefinitions.TryGetValue(d.UniqueID, out var other))
                    throw new TICSProException($"{d.GetError("NAME")} conflicts with {other.GetError("NAME")} - both share unique dotted path {d.UniqueID}.", ExceptionSeverity.Unknown);
            }

            // Every definition of all three kinds is also checked against field, variable and GPIO
            // names, and needs a positive size.
            foreach (ContentHostDefinition d in flexPanelDefinitions.Values.Concat(frameGroupDefinitions.Values).Concat(pageTreeDefinitions.Values))
            {
                // The Fields lookup here uses primary names only.
                if (Fields.TryGetValue(d.Name, out IMappedField? field))
                    throw new TICSProException($"{d.GetError("NAME")} shares {((field.Name == d.Name) ? "a name" : "an alias")} with [FIELDS.{field.Name}]; name must be globally unique.", ExceptionSeverity.Unknown);
                if (Variables.ContainsKey(d.Name))
                    throw new TICSProException($"{d.GetError("NAME")} shares a name with [VARIABLES.{d.Name}]; name must be globally unique.", ExceptionSeverity.Unknown);

                if (GPIOByName.Contains(d.Name))
                    throw new TICSProException($"{d.GetError("NAME")} shares a name with [GPIO.{d.Name}]; name must be globally unique.", ExceptionSeverity.Unknown);

                // Heights and widths must be strictly positive; 0 is rejected.
                if (d.H <= 0.0)
                    throw new TICSProException($"{d.GetError("H")}; content height must be greater than 0px.", ExceptionSeverity.Unknown);
                if (d.W <= 0.0)
                    throw new TICSProException($"{d.GetError("W")}; content width must be greater than 0px.", ExceptionSeverity.Unknown);
            }
        }

        /// <summary>
        /// Detects flex panels that embed themselves, directly or through other panels. Nodes are
        /// keyed by file name, and an edge runs from a panel's file to the file of each FlexPanel
        /// control it contains, found through the panel name stored in the control's Variable.
        /// </summary>
        private static void CheckForRecursiveContentHostDefinition(Dictionary<string, ContentHostDefinition> flexPanelDefinitions)
        {
            Dictionary<string, FlexPanelNode> panelNodes = [];
            Dictionary<string, string> panelNamesToScripts = [];
            Dictionary<string, ControlDefinition[]> panelScriptsToControls = [];

            // feed all panels into a graph with info about embedded flex panels
            foreach (var (priName, cHD) in flexPanelDefinitions)
            {
                // Each node remembers its panel's unique ID, so a cycle can be reported with that
                // panel's INI keys.
                panelNodes.Add(cHD.FileName, new FlexPanelNode(cHD.FileName, priName));
                panelNamesToScripts.Add(cHD.Name, cHD.FileName);
                // Panels without file data have no controls and therefore no outgoing edges.
                if (cHD.FileData is not null)
                    panelScriptsToControls.Add(cHD.FileName, cHD.FileData.Controls);
            }

            // Link embedded flex panel references to graph nodes
            foreach (var (fileName, node) in panelNodes)
            {
                if (panelScriptsToControls.TryGetValue(fileName, out var controls))
                {
                    // A set is used, so a panel that embeds the same other panel several times
                    // gets a single edge.
                    HashSet<string> embeddedFiles = [];
                    foreach (var control in controls.Where(x => x.Type == ControlType.FlexPanel))
                    {
                        embeddedFiles.Add(panelNamesToScripts[control.Variable]);
                    }
                    foreach (string file in embeddedFiles)
                    {
                        node.Add(panelNodes[file]);
                    }
                }
            }

            // hunt down cycles in the graph.
            foreach (var (_, node) in panelNodes)
            {
                // Nodes already visited by an earlier search are skipped. Cycle returns the nodes
                // of a found cycle in order, or null.
                if (!node.Visited)
                {
                    var cycle = node.Cycle();
                    if (cycle is not null)
                    {
                        string[] cycleNames = new string[cycle.Count];
                        for (int j = 0; j < cycle.Count; j++)
                        {
                            var cHD = flexPanelDefinitions[cycle[j].UniqueID];
                            cycleNames[j] = $"{cHD.GetError("FILE")}={cycle[j].FileName}, {cHD.GetError("NAME")}";
                        }

                        // The message lists each step and closes the loop: for a cycle A, B, C it
                        // reads "1) A => B", "2) B => C" and "3) C => A".
                        string errMsg = "";
                        for (int j = 0; j < cycle.Count - 1; j++)
                            errMsg += $"{j + 1}) {cycleNames[j]} => {cycleNames[j + 1]}\r\n";
                        errMsg += $"{cycle.Count}) {cycleNames[cycleNames.Length - 1]} => {cycleNames[0]}\r\n";

                        throw new TICSProException("Recursive flex panel definition:\r\n" + errMsg +
                            "Recursive flex panel definitions are not allowed. Note that the recursive path found may not be the shortest or the only recursive path.", ExceptionSeverity.Unknown);
                    }
                }
            }
        }

        /// <summary>
        /// Checks every control across all layout files, grouped by the name in its Variable.
        /// Button, Graph, Table and FlexPanel controls need a matching variable or panel of the
        /// right kind and cannot be mixed with other control kinds for that name. The remaining
        /// controls must suit the field or variable they show.
        /// </summary>
        private void ValidateControlDefinitions(IEnumerable<ControlDefinition[]> controlDefs)
        {
            // A variable may have at most one graph control definition in the entire file (even accross flex panels)
            Dictionary<string, List<ControlDefinition>> controlDefsByVariable = [];

            #region Individual Controls
            foreach (var file in controlDefs)
            {
                foreach (var controlDef in file)
                {
                    // Sizes are checked for each control before grouping.
                    if (controlDef.H <= 0.0)
                        throw new TICSProException($"{controlDef.GetError("H")}; H must be > 0px.", ExceptionSeverity.Unknown);
                    if (controlDef.W <= 0.0)
                        throw new TICSProException($"{controlDef.GetError("W")}; W must be > 0px.", ExceptionSeverity.Unknown);

                    if (controlDefsByVariable.TryGetValue(controlDef.Variable, out var otherControlDefs))
                        otherControlDefs.Add(controlDef);
                    else
                        controlDefsByVariable.Add(controlDef.Variable, [controlDef]);
                }
            }
            #endregion

            foreach (var (variable, controlDefList) in controlDefsByVariable)
            {
                // The branches are tried in the order Button, Graph, Table, FlexPanel. A name with
                // any control of one of these kinds is handled by that branch alone.
                if (controlDefList.Any(x => x.Type == ControlType.Button))
                {
                    if (!controlDefList.All(x => x.Type == ControlType.Button))
                        throw new TICSProException($"{controlDefList.Where(x => x.Type == ControlType.Button).First().GetError("UI_CONTROL")}, but {controlDefList.Where(x => x.Type != ControlType.Button).First().GetError("UI_CONTROL")}; when any control instance is Button, all control instances must be Button.", ExceptionSeverity.Unknown);
                    if (Fields.ContainsKey(variable))
                        throw new TICSProException($"{controlDefList.First().GetError("UI_CONTROL")} is invalid; \"{variable}\" is defined as a Field, and Fields cannot be Button controls.", ExceptionSeverity.Unknown);
                    if (GPIOByName.Contains(variable))
                        throw new TICSProException($"{controlDefList.First().GetError("UI_CONTROL")} is invalid; \"{variable}\" is defined as a GPIO, and GPIO cannot be Button controls.", ExceptionSeverity.Unknown);
                    if (!Variables.TryGetValue(variable, out IDV2? dv))
                        throw new TICSProException($"{controlDefList.First().GetError("UI_CONTROL")}, but [VARIABLES.{variable}] is not defined in the device INI.", ExceptionSeverity.Unknown);
                    if (dv is not DVControl)
                        throw new TICSProException($"{controlDefList.First().GetError("UI_CONTROL")}, but [VARIABLES.{variable}] is not defined with VARIABLE_TYPE=Button in the device INI.", ExceptionSeverity.Unknown);
                }
                else if (controlDefList.Any(x => x.Type == ControlType.Graph))
                {
                    // A graph allows one control per variable across all files, so any second
                    // control of any kind for that name is rejected.
                    if (controlDefList.Count > 1)
                        throw new TICSProException($"{controlDefList[0].GetError("UI_CONTROL")} only allows one graph per variable, but found {controlDefList.Count}:\n- {string.Join("\n- ", controlDefList.Select(x => x.GetError()))}\n\nLimit graphs to a single control instance per variable.", ExceptionSeverity.Unknown);
                    if (Fields.ContainsKey(variable))
                        throw new TICSProException($"{controlDefList.First().GetError("UI_CONTROL")} is invalid; \"{variable}\" is defined as a Field, and Fields cannot be Graph controls.", ExceptionSeverity.Unknown);
                    if (GPIOByName.Contains(variable))
                        throw new TICSProException($"{controlDefList.First().GetError("UI_CONTROL")} is invalid; \"{variable}\" is defined as a GPIO, and GPIO cannot be Graph controls.", ExceptionSeverity.Unknown);
                    if (!Variables.TryGetValue(variable, out IDV2? dv))
                        throw new TICSProException($"{controlDefList.First().GetError("UI_CONTROL")}, but [VARIABLES.{variable}] is not defined in the device INI.", ExceptionSeverity.Unknown);
                    if (dv is not DVControl)
                        throw new TICSProException($"{controlDefList.First().GetError("UI_CONTROL")}, but [VARIABLES.{variable}] is not defined with VARIABLE_TYPE=Graph in the device INI.", ExceptionSeverity.Unknown);
                }
                else if (controlDefList.Any(x => x.Type == ControlType.Table))
                {
                    if (!controlDefList.All(x => x.Type == ControlType.Table))
                        throw new TICSProException($"{controlDefList.Where(x => x.Type == ControlType.Table).First().GetError("UI_CONTROL")}, but {controlDefList.Where(x => x.Type != ControlType.Table).First().GetError("UI_CONTROL")}; when any control instance is Table, all control instances must be Table.", ExceptionSeverity.Unknown);
                    if (Fields.ContainsKey(variable))
                        throw new TICSProException($"{controlDefList.First().GetError("UI_CONTROL")} is invalid; \"{variable}\" is defined as a Field, and Fields cannot be Table controls.", ExceptionSeverity.Unknown);
                    if (GPIOByName.Contains(variable))
                        throw new TICSProException($"{controlDefList.First().GetError("UI_CONTROL")} is invalid; \"{variable}\" is defined as a GPIO, and GPIO cannot be Table controls.", ExceptionSeverity.Unknown);
                    if (!Variables.TryGetValue(variable, out IDV2? dv))
                        throw new TICSProException($"{controlDefList.First().GetError("UI_CONTROL")}, but [VARIABLES.{variable}] is not defined in the device INI.", ExceptionSeverity.Unknown);
                    if (dv is not DVControl)
                        throw new TICSProException($"{controlDefList.First().GetError("UI_CONTROL")}, but [VARIABLES.{variable}] is not defined with VARIABLE_TYPE=Table in the device INI.", ExceptionSeverity.Unknown);
                }
                else if (controlDefList.Any(x => x.Type == ControlType.FlexPanel))
                {
                    if (!controlDefList.All(x => x.Type == ControlType.FlexPanel))
                        throw new TICSProException($"{controlDefList.Where(x => x.Type == ControlType.FlexPanel).First().GetError("UI_CONTROL")}, but {controlDefList.Where(x => x.Type != ControlType.FlexPanel).First().GetError("UI_CONTROL")}; when any control instance is FlexPanel, all control instances must be FlexPanel.", ExceptionSeverity.Unknown);
                    if (Fields.ContainsKey(variable))
                        throw new TICSProException($"{controlDefList.First().GetError("UI_CONTROL")} is invalid; \"{variable}\" is defined as a Field, and Fields cannot be FlexPanel controls.", ExceptionSeverity.Unknown);
                    if (Variables.ContainsKey(variable))
                        throw new TICSProException($"{controlDefList.First().GetError("UI_CONTROL")} is invalid; \"{variable}\" is defined as a Variable, and Variables cannot be FlexPanel controls. FlexPanel metadata is defined in the [FLEXPANELS] section, like a Page Tree or Frame Group page.", ExceptionSeverity.Unknown);
                    if (GPIOByName.Contains(variable))
                        throw new TICSProException($"{controlDefList.First().GetError("UI_CONTROL")} is invalid; \"{variable}\" is defined as a GPIO, and GPIO cannot be FlexPanel controls.", ExceptionSeverity.Unknown);
                    // variable ?? "" keeps a null name away from the dictionary lookup.
                    if (!FlexPanels.ContainsKey(variable ?? ""))
                        throw new TICSProException($"{controlDefList.First().GetError("UI_CONTROL")} with .NAME=\"{variable}\", but \"{variable}\" is not the name of any FlexPanel defined in the [FLEXPANELS] section of the main INI.", ExceptionSeverity.Unknown);
                }
                else
                {
                    // Fields and variables are split into selector and non-selector cases.
                    // Selectors may be shown only as choice controls or CheckBox, and each
                    // control's KEY must name one of the selector's representations.
                    if (Fields.TryGetValue(variable, out var field))
                    {
                        if (field is IDV2Selector)
                        {
                            foreach (ControlDefinition control in controlDefList)
                            {
                                // A CheckBox is allowed only when the field reports
                                // CanBeACheckBox, which the message ties to a total WIDTH of 1.
                                if (control.Type == ControlType.CheckBox && !field.CanBeACheckBox)
                                    throw new TICSProException($"{control.GetError("UI_CONTROL")}, but the sum of the [FIELDS.{variable}].WIDTH key is greater than 1; CheckBox controls may only be defined for one-bit wide fields.", ExceptionSeverity.Unknown);

                                if (control.Type is not ControlType.ComboBox and not ControlType.ListBox and not ControlType.RadioBox and not ControlType.RadioButton and not ControlType.CheckBox)
                                    throw new TICSProException(control.GetError("UI_CONTROL") + "; selector-style fields may only be ComboBox, ListBox, RadioBox, RadioButton, or CheckBox.", ExceptionSeverity.Unknown);

                                if (!((IDV2Selector)field).HasKey(control.Key))
                                    throw new TICSProException($"{control.GetError("KEY")}, but [FIELDS.{variable}.{control.Key}] alternate representation section is not defined.", ExceptionSeverity.Unknown);
                            }
                        }
                        else
                        {
                            foreach (var control in controlDefList)
                            {
                                if (control.Type == ControlType.CheckBox && !field.CanBeACheckBox)
                                    throw new TICSProException($"{control.GetError("UI_CONTROL")}, but the sum of the [FIELDS.{variable}].WIDTH key is greater than 1; CheckBox controls may only be defined for one-bit wide fields.", ExceptionSeverity.Unknown);

                                // Non-selector fields may use only Counter, StaticText, TextBox or
                                // CheckBox.
                                if (control.Type is not ControlType.Counter and not ControlType.StaticText and not ControlType.TextBox and not ControlType.CheckBox)
                                    throw new TICSProException(control.GetError("UI_CONTROL") + "; non-selector-style fields may only be Counter, TextBox, StaticText, or CheckBox.", ExceptionSeverity.Unknown);
                            }
                        }
                    }
                    else if (Variables.TryGetValue(variable, out IDV2? dv))
                    {
                        if (dv is IDV2Selector)
                        {
                            foreach (ControlDefinition control in controlDefList)
                            {
                                if (control.Type == ControlType.CheckBox)
                                {
                                    // For variables, CanBeACheckBox comes from IDV2Numeric, so a
                                    // variable that is not numeric can never be a CheckBox.
                                    if ((dv is not IDV2Numeric ivd) || !ivd.CanBeACheckBox)
                                        throw new TICSProException($"{control.GetError("UI_CONTROL")}, but at least one of the following is disallowing checkbox usage:\n - [VARIABLES.{variable}].VARIABLE_TYPE = a float type\n - [VARIABLES.{variable}].VARIABLE_TYPE != Boolean and .MINIMUM != 0\n - [VARIABLES.{variable}].VARIABLE_TYPE != Boolean and .MAXIMUM != 1.", ExceptionSeverity.Unknown);
                                }

                                if (control.Type is not ControlType.ComboBox and not ControlType.ListBox and not ControlType.RadioBox and not ControlType.RadioButton and not ControlType.CheckBox)
                                    throw new TICSProException(control.GetError("UI_CONTROL") + "; selector-style variables may only be ComboBox, ListBox, RadioBox, RadioButton, or CheckBox.", ExceptionSeverity.Unknown);

                                if (!((IDV2Selector)dv).HasKey(control.Key))
                                    throw new TICSProException($"{control.GetError("KEY")}, but [VARIABLES.{variable}.{control.Key}] alternate representation section is not defined.", ExceptionSeverity.Unknown);
                            }
                        }
                        else
                        {
                            foreach (var control in controlDefList)
                            {
                                if (control.Type == ControlType.CheckBox)
                                {
                                    if ((dv is not IDV2Numeric ivd) || !ivd.CanBeACheckBox)
                                        throw new TICSProException($"{control.GetError("UI_CONTROL")}, but at least one of the following is disallowing checkbox usage:\n - [VARIABLES.{variable}].VARIABLE_TYPE = a float type\n - [VARIABLES.{variable}].VARIABLE_TYPE != Boolean and .MINIMUM != 0\n - [VARIABLES.{variable}].VARIABLE_TYPE != Boolean and .MAXIMUM != 1.", ExceptionSeverity.Unknown);
                                }

                                // Non-selector variables may not use choice controls, because they
                                // have no list of values.
                                if (control.Type is ControlType.ListBox or ControlType.ComboBox or ControlType.RadioBox or ControlType.RadioButton)
                                    throw new TICSProException($"{control.GetError("UI_CONTROL")}, but [VARIABLES.{variable}].VALCOUNT=0. Either change control instance to non-selector type (Counter, CheckBox, StaticText, TextBox), or define values for the variable.", ExceptionSeverity.Unknown);
                            }
                        }
                    }
                    else if (GPIOByName.Contains(variable))
                    {
                        // GPIO names are recognised but cannot be bound to controls.
                        throw new TICSProException(controlDefList.First().GetError() + " references a GPIO - this capability is not yet implemented, sorry.", ExceptionSeverity.Unknown);
                    }
                    else
                    {
                        // A control naming nothing known stops the load.
                        throw new TICSProException(controlDefList.First().GetError() + " is not a recognized Field, Variable, GPIO, or FlexPanel.", ExceptionSeverity.Unknown);
                    }
                }
            }
        }

        /// <summary>
        /// Loads layout definitions and their file data, validates them unless told not to, then
        /// loads each layout's Python script. Any failure is reported with the device's load
        /// prefix.
        /// </summary>
        [MemberNotNull(nameof(StartPage))]
        private void ReadFlexPages(bool skipValidation = false)
        {
            #region Load Section Definitions

            Dictionary<string, ContentHostFileData> fileData;
            Dictionary<string, ContentHostDefinition> flexPanelDefinitions, frameGroupDefinitions, pageTreeDefinitions;

            try
            {
                // The file cache is built first, so all three definition readers share the same
                // ContentHostFileData objects.
                fileData = ReadContentHostFileData();
                flexPanelDefinitions = ReadFlexPanelDefinitions(fileData);
                frameGroupDefinitions = ReadFrameGroupDefinitions(fileData);
                // Page tree reading comes last among these three and assigns PageTree and
                // StartPage. It also depends on RegMap and Fields to decide the built-in pages.
                pageTreeDefinitions = ReadPageTreeDefinitions(fileData);
            }
            catch (Exception e)
            {
                throw new TICSProException(OnFail + "\r\n" + e.Message, e, ExceptionSeverity.Unknown);
            }
            #endregion

            #region Validation
            try
            {
                if (!skipValidation)
                {
                    // ValidateContentHostDefinitions checks names against Fields, Variables and
                    // GPIOByName, which is why this method runs after every other reader.
                    ValidateContentHostDefinitions(flexPanelDefinitions, frameGroupDefinitions, pageTreeDefinitions);
                    CheckForRecursiveContentHostDefinition(flexPanelDefinitions);
                    // Controls of every cached file are validated, each file once even when
                    // several pages use it.
                    ValidateControlDefinitions(fileData.Select(x => x.Value.Controls));
                }


                // Scripts load only for files that have one. Each load runs on the application's
                // UI thread through Dispatcher.Invoke, which blocks until that script has loaded,
                // so scripts load one after another.
                foreach (ContentHostFileData file in fileData.Values.Where(x => x.PythonFileExists))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IronPythonManager.LoadScript(file.PythonFilePath, this);
                    });
                }

            }
            catch (Exception e)
            {
                throw new TICSProException(OnFail + "\r\n" + e.Message, e, ExceptionSeverity.Unknown);
            }
            #endregion
        }

        /// <summary>
        /// Loads register values from [&lt;name&gt;.REGISTERS], whose keys are addresses with a
        /// one-character prefix as written by SaveRegisterSectionToConfig; for example, R12 = 255
        /// sets address 12 to 255. Without a register map or the section, nothing happens.
        /// </summary>
        public void LoadRegisterSectionFromConfig(INIParser.ConfigFileReader config, string name)
        {
            if (RegMap is null || !config.TryGetSection(name + ".REGISTERS", out INIParser.Section section))
                return;


            List<string> list = section.GetKeys();
            uint[] regAdr = new uint[list.Count];
            ulong[] regVal = new ulong[list.Count];

            for (int i = 0; i < list.Count; i++)
            {
                // The first character of each key is dropped before parsing, so any
                // single-character prefix is accepted. A key whose remainder is not a uint, such
                // as "RX1", aborts the load before any register is imported.
                if (!uint.TryParse(list[i][1..], out regAdr[i]))
                    throw new FormatException(section.OnKeyError(list[i]) + "substring \"" + list[i][1..] + "\" cannot be parsed as uint32.");
                regVal[i] = section.GetInteger<ulong>(list[i], false);
            }

            // All values are imported in one call after every key has parsed.
            RegMap.ImportRegisters(regAdr, regVal, false);
        }

        /// <summary>
        /// For each [&lt;name&gt;.SELECTORS.&lt;variable&gt;] subsection, reloads the items of the
        /// selector variable with that name. Subsections naming anything else are ignored.
        /// </summary>
        public void LoadSelectorSectionFromConfig(INIParser.ConfigFileReader config, string name)
        {
            if (Variables.Count == 0 || !config.TryGetSubsections(name + ".SELECTORS", out var sL))
                return;

            foreach (var section in sL)
            {
                if (Variables.TryGetValue(section.SubsectionName, out IDV2? variable) &&
                    variable is IDV2Selector selVariable)
                    selVariable.LoadItems(section);
            }
        }

        /// <summary>
        /// Restores values from [&lt;name&gt;.VARIABLES] only for known variables that store state.
        /// Unknown keys and variables that do not store state are ignored.
        /// </summary>
        public void LoadVariablesSectionFromConfig(INIParser.ConfigFileReader config, string name)
        {
            if (Variables.Count == 0 || !config.TryGetSection(name + ".VARIABLES", out INIParser.Section section))
                return;

            foreach (string varName in section.GetKeys())
            {
                if (Variables.TryGetValue(varName, out IDV2? variable) && variable.IsStateStored)
                    variable.Deserialize(section.GetString(varName, true));
            }
        }

        /// <summary>
        /// Uses the same key format and parsing as the register loader, applied to
        /// [&lt;name&gt;.NVM] and passed to NVM.ImportNVM.
        /// </summary>
        public void LoadNVMSectionFromConfig(INIParser.ConfigFileReader config, string name)
        {
            if (NVM is null || !config.TryGetSection(name + ".NVM", out INIParser.Section section))
                return;


            List<string> list = section.GetKeys();
            uint[] addr = new uint[list.Count];
            ulong[] val = new ulong[list.Count];

            for (int i = 0; i < addr.Length; i++)
            {
                if (!uint.TryParse(list[i][1..], out addr[i]))
                    throw new FormatException(section.OnKeyError(list[i]) + "substring \"" + list[i][1..] + "\" cannot be parsed as uint32.");
                val[i] = section.GetInteger<ulong>(list[i], false);
            }

            NVM.ImportNVM(addr, val);
        }

        /// <summary>
        /// Applies saved I/O settings from each [&lt;name&gt;.IO.&lt;config&gt;] subsection. A name
        /// that is not a known I/O config throws.
        /// </summary>
        public void LoadIOSectionFromConfig(INIParser.ConfigFileReader config, string name)
        {
            if (!config.TryGetSubsections(name + ".IO", out List<INIParser.Section> sL))
                return;

            foreach (INIParser.Section section in sL)
            {
                string ioConfigName = section.SubsectionName;

                if (!IOConfigs.TryGetValue(ioConfigName, out IOControllerRoutingEntry ioconf))
                    throw new Exception(section.OnError + " name \"" + ioConfigName + "\" does not correspond to any available I/O Config.");

                // ACTIVE is an optional key that marks the saved config as the one to switch to.
                bool isActive = section.GetBoolean("ACTIVE", true);
                switch (ioconf.Protocol)
                {
                    case IOProtocol.OWI:
                        {
                            // I2C_ADDRESS falls back to the routing entry's current bus address.
                            uint address = section.GetInteger<uint>("I2C_ADDRESS", true, ioconf.BusAddress);
                            // The configured clock rate is the first comma-separated value of
                            // CLOCK_RATE in the first config entry, so " 400,100" gives 400. With
                            // no entry or key, or text that does not parse, it is 1. The saved
                            // CLOCK_RATE defaults to that value, so omitting it changes nothing.
                            int configuredClockRate = ioconf.Configs.Length != 0 && ioconf.Configs[0].TryGetValue("CLOCK_RATE", out string? clockRateText) && Int32.TryParse(clockRateText.Trim().Split(',')[0], out int parsedClockRate) ? parsedClockRate : 1;
                            int clockRate = section.GetInteger<int>("CLOCK_RATE", true, configuredClockRate);
                            
                            // For the config in use, the bus is reconfigured only when the address
                            // differs, and the live configuration is updated only when the clock
                            // rate differs.
                            if (ioconf.ConfigName == ActiveIOConfig)
                            {
                                if (address != ioconf.BusAddress)
                                    API.InternalAPI.ConfigureProtocolBus(this, ioconf.Bus, address, ioconf.ConfigName);
                                if (clockRate != configuredClockRate)
                                    IOController.UpdateConfiguration(this, new Dictionary<string, string>() { { "CLOCK_RATE", clockRate.ToString() } });
                            }
                            else
                            {
                                // For another config marked ACTIVE, the new clock rate is first
                                // written into every entry, and then ConfigureProtocolBus switches
                                // to this config with the saved address.
                                if (isActive)
                                {
                                    if (clockRate != configuredClockRate)
                                    {
                                        for (int i = 0; i < ioconf.Configs.Length; i++)
                                            ioconf.Configs[i]["CLOCK_RATE"] = clockRate.ToString();
                                    }

                                    API.InternalAPI.ConfigureProtocolBus(this, ioconf.Bus, address, ioconf.ConfigName);
                                }
                                else
                                {
                                    // For a config that is neither in use nor marked ACTIVE, the
                                    // address and clock rate are only stored in the routing entry.
                                    ioconf.BusAddress = address;
                                    for (int i = 0; i < ioconf.Configs.Length; i++)
                                        ioconf.Configs[i]["CLOCK_RATE"] = clockRate.ToString();
                                }
                            }
                            break;
                        }
                    // I2C and SMBus are handled exactly like OWI.
                    case IOProtocol.I2C or IOProtocol.SMBus:
                        {
                            uint address = section.GetInteger<uint>("I2C_ADDRESS", true, ioconf.BusAddress);
                            int configuredClockRate = ioconf.Configs.Length != 0 && ioconf.Configs[0].TryGetValue("CLOCK_RATE", out string? clockRateText) && Int32.TryParse(clockRateText.Trim().Split(',')[0], out int parsedClockRate) ? parsedClockRate : 1;
                            int clockRate = section.GetInteger<int>("CLOCK_RATE", true, configuredClockRate);

                            if (ioconf.ConfigName == ActiveIOConfig)
                            {
                                if (address != ioconf.BusAddress)
                                    API.InternalAPI.ConfigureProtocolBus(this, ioconf.Bus, address, ioconf.ConfigName);
                                if (clockRate != configuredClockRate)
                                    IOController.UpdateConfiguration(this, new Dictionary<string, string>() { { "CLOCK_RATE", clockRate.ToString() } });
                            }
                            else
                            {
                                if (isActive)
                                {
                                    if (clockRate != configuredClockRate)
                                    {
                                        for (int i = 0; i < ioconf.Configs.Length; i++)
                                            ioconf.Configs[i]["CLOCK_RATE"] = clockRate.ToString();
                                    }

                                    API.InternalAPI.ConfigureProtocolBus(this, ioconf.Bus, address, ioconf.ConfigName);
                                }
                                else
                                {
                                    ioconf.BusAddress = address;
                                    for (int i = 0; i < ioconf.Configs.Length; i++)
                                        ioconf.Configs[i]["CLOCK_RATE"] = clockRate.ToString();
                                }
                            }
                            break;
                        }
                    case IOProtocol.uWire or IOProtocol.I3C:
                        {
                            // uWire and I3C use CLOCK_RATE_HZ, which defaults to 1000000 when it
                            // cannot be read from the first entry. There is no address to restore
                            // for them.
                            uint configuredClockRate = ioconf.Configs.Length != 0 && ioconf.Configs[0].TryGetValue("CLOCK_RATE_HZ", out string? clockRateText) && UInt32.TryParse(clockRateText.Trim().Split(',')[0], out uint parsedClockRate) ? parsedClockRate : 1000000;
                            uint clockRate = section.GetInteger<uint>("CLOCK_RATE_HZ", true, configuredClockRate);
                            // When the entry has a CI object, it coerces the requested rate for
                            // the protocol; otherwise the saved rate is used unchanged. The
                            // comparisons below use the coerced value.
                            var clockRateCoerced = ioconf.CI?.CoerceClockRate(ioconf.Protocol, clockRate) ?? clockRate;
                            if (ioconf.ConfigName == ActiveIOConfig)
                            {
                                if (clockRateCoerced != configuredClockRate)
                                    IOController.UpdateConfiguration(this, new Dictionary<string, string>() { { "CLOCK_RATE_HZ", clockRateCoerced.ToString() } });
                            }
                            else
                            {
                                if (isActive)
                                {
                                    if (clockRateCoerced != configuredClockRate)
                                    {
                                        for (int i = 0; i < ioconf.Configs.Length; i++)
                                            ioconf.Configs[i]["CLOCK_RATE_HZ"] = clockRateCoerced.ToString();
                                    }

                                    // Switching keeps the entry's existing bus address.
                                    API.InternalAPI.ConfigureProtocolBus(this, ioconf.Bus, ioconf.BusAddress, ioconf.ConfigName);
                                }
                                else
                                {
                                    for (int i = 0; i < ioconf.Configs.Length; i++)
                                        ioconf.Configs[i]["CLOCK_RATE_HZ"] = clockRateCoerced.ToString();
                                }
                            }
                            break;
                        }
                    default:
                        {
                            // Other protocols restore only which config is active.
                            if (isActive && ioconf.ConfigName != ActiveIOConfig)
                                API.InternalAPI.ConfigureProtocolBus(this, ioconf.Bus, ioconf.BusAddress, ioconf.ConfigName);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Writes each register as R&lt;address&gt; = &lt;decimal value&gt; under
        /// [&lt;name&gt;.REGISTERS], the form that LoadRegisterSectionFromConfig reads back.
        /// </summary>
        public void SaveRegisterSectionToConfig(INIParser.ConfigFileWriter config, string name)
        {
            if (RegMap is null)
                return;

            (uint[], ulong[]) regMap = RegMap.GetAllRegisters();
            uint[] regAddress = regMap.Item1;
            ulong[] regVal = regMap.Item2;

            string sect = name + ".REGISTERS";
            config.AddSection(sect);
            for (int i = 0; i < regAddress.Length; i++)
                config.AddKey(sect, $"R{regAddress[i]}", regVal[i].ToString());
        }

        /// <summary>
        /// Writes state-storing variables to [&lt;name&gt;.VARIABLES] and, for dynamic selectors,
        /// their item keys and labels to [&lt;name&gt;.SELECTORS.&lt;variable&gt;]. Nothing is
        /// written when no variable stores state.
        /// </summary>
        public void SaveSelectorsAndVariablesSectionToConfig(INIParser.ConfigFileWriter config, string name)
        {
            IEnumerable<IDV2> varDataToSave = Variables.Values.Where(x => x.IsStateStored);

            if (varDataToSave.Any())
            {
                string sect = name + ".VARIABLES";
                config.AddSection(sect);

                foreach (IDV2 varData in varDataToSave)
                {
                    config.AddKey(sect, varData.Name, varData.Serialize());
                    // Only dynamic selectors save their items; static ones keep the items defined
                    // in the device INI.
                    if (varData is IDV2Selector svd && svd.IsDynamic)
                    {
                        string sect2 = name + ".SELECTORS." + svd.Name;
                        config.AddSection(sect2);
                        (string[] keys, string[] labels) = svd.SaveItems();
                        for (int i = 0; i < keys.Length; i++)
                            config.AddKey(sect2, keys[i], labels[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Writes NVM contents in the same R&lt;address&gt; form used for registers; nothing is
        /// written when the device has no NVM.
        /// </summary>
        public void SaveNVMSectionToConfig(INIParser.ConfigFileWriter config, string name)
        {
            if (NVM is null)
                return;

            string sect = name + ".NVM";
            config.AddSection(sect);
            (uint[] addr, ulong[] val) = NVM.ExportNVM();
            for (int i = 0; i < addr.Length; i++)
                config.AddKey(sect, $"R{addr[i]}", val[i].ToString());
        }

        /// <summary>
        /// Writes one [&lt;name&gt;.IO.&lt;config&gt;] section per I/O config, with ACTIVE = TRUE
        /// on the one in use. OWI, I2C and SMBus sections also get I2C_ADDRESS and the first
        /// CLOCK_RATE value; uWire and I3C get the first CLOCK_RATE_HZ value.
        /// </summary>
        public void SaveIOSectionToConfig(INIParser.ConfigFileWriter config, string name)
        {
            foreach ((string ioConfigName, IOControllerRoutingEntry ioconf) in IOConfigs)
            {
                string sect = name + ".IO." + ioConfigName;
                config.AddSection(sect);

                if (ActiveIOConfig == ioConfigName)
                    config.AddKey(sect, "ACTIVE", "TRUE");

                // Other protocols get a section holding at most the ACTIVE key.
                switch (ioconf.Protocol)
                {
                    case IOProtocol.OWI:
                    case IOProtocol.I2C or IOProtocol.SMBus:
                        {
                            config.AddKey(sect, "I2C_ADDRESS", ioconf.BusAddress.ToString());
                            // CLOCK_RATE is written only when it parses; otherwise loading falls
                            // back to the configured rate.
                            if (ioconf.Configs.Length > 0 && ioconf.Configs[0].TryGetValue("CLOCK_RATE", out string? clockRateText) && Int32.TryParse(clockRateText.Trim().Split(',')[0], out int parsedClockRate))
                                config.AddKey(sect, "CLOCK_RATE", parsedClockRate.ToString());
                            break;
                        }
                    case IOProtocol.uWire or IOProtocol.I3C:
                        {
                            // Only the first value of a comma-separated CLOCK_RATE_HZ list is
                            // saved.
                            if (ioconf.Configs.Length > 0 && ioconf.Configs[0].TryGetValue("CLOCK_RATE_HZ", out string? clockRateText) && UInt32.TryParse(clockRateText.Trim().Split(',')[0], out uint parsedClockRate))
                                config.AddKey(sect, "CLOCK_RATE_HZ", parsedClockRate.ToString());
                            break;
                        }
                }
            }
        }
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases everything the device built. The Python scope is shut down first, before the
        /// fields and variables it holds references to are disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    IronPythonManager.Shutdown(this);
                    UCFR?.Dispose();
                    UCFR = null;
                    RegMap?.Dispose();
                    RegMap = null;
                    Frames = null;
                    PageTree = null;
                    GPIOConfigs = null;

                    Aliases.Clear();
                    IOConfigs.Clear();

                    // Toolbar buttons, variables and fields are each disposed before their
                    // collections are cleared.
                    foreach (ToolbarButtonViewModel button in ToolbarButtons)
                        button.Dispose();
                    ToolbarButtons.Clear();

                    FlexPanels.Clear();
                    GPIOByName.Clear();
                    RequiresUIUpdate.Clear();
                    foreach (var dv in Variables.Values)
                        dv.Dispose();
                    Variables.Clear();
                    foreach (var field in Fields.Values)
                        field.Dispose();
                    Fields.Clear();

                    DataINI = null;
                    ActiveIOConfig = null;
                    DefaultInterface = null;
                    IncludedConfigs = null;
                    StartPage = null;
                }

                // Set even when disposing is false, so any later call does nothing.
                _disposed = true;
            }
        }

        /// <summary>
        /// Optional RSVD, then optional CONST or INIT, each followed by '-' or '_', then R, W, RW
        /// or W1C. The named groups let callers read each part of a match.
        /// </summary>
        [GeneratedRegex("^((?'reserved'RSVD)[-_])?((?'constant'CONST)[-_]|(?'initializer'INIT)[-_])?(?'policy'(R|W|RW|W1C))$")]
        private static partial Regex AccessPolicyParser();
        /// <summary>
        /// \w and \W follow .NET's Unicode word-character rules, so non-ASCII letters are accepted
        /// as well.
        /// </summary>
        [GeneratedRegex(@"^[^\W0-9]\w*$")]
        private static partial Regex PythonicIdentifier();

        /// <summary>
        /// Recursively builds the complete hierarchical list of other device 
        /// configuration files ('.tcs' and '.tp2') that are included in the configuration of this device.
        /// </summary>
        /// <remarks>
        /// This method scans the specified <paramref name="baseDir"/> for subdirectories (sub-configurations) 
        /// and configuration files, creating a <see cref="IncludedConfigViewModel"/> for each. For each 
        /// subdirectory found, the method calls itself recursively, appending the current directory's name 
        /// to the dot-delimited <paramref name="sectionName"/> parameter. 
        /// <para/>
        /// The method checks the primary configuration file (.INI) and the optional user configuration file 
        /// (user.ini) for a defined list of used configuration files. Items listed in these files receive 
        /// a specific display index (used for sorting), allowing the main configuration to define a preferred 
        /// default order.
        /// <para/>
        /// Files present in the directory but not explicitly listed in either configuration type are given a default 
        /// index (<c>2,147,483,648</c>) indicating they should appear *after* the explicitly *and* implicitly included 
        /// configs. Finally, for each directory level, the resulting list of <see cref="IncludedConfigViewModel"/> objects is 
        /// sorted using the <see cref="IncludedConfigViewModel.CompareTo(IncludedConfigViewModel?)"/> 
        /// method.
        /// </remarks>
        /// 
        /// <param name="baseDir">
        /// The path to the directory being scanned.
        /// </param>
        /// <param name="sectionName">
        /// The INI section name being processed for this directory scan. For the top-level 
        /// call, this is expected to be an <see langword="empty"/> <see cref="String"/>. Subsequent recursive calls 
        /// append the current directory name (e.g., <c>"CONFIGS.SubDir"</c>).
        /// </param>
        /// 
        /// <returns>
        /// An array of <see cref="IncludedConfigViewModel"/> objects, representing all found files and subdirectories 
        /// in the current directory level. When a subdirectory is encountered, the <see cref="IncludedConfigViewModel.SubSections"/> 
        /// property of its corresponding <see cref="IncludedConfigViewModel"/> is populated with the result of the 
        /// recursive call.
        /// </returns>
        /// 
        /// <seealso cref="MapConfigPathsToLabels(INIParser.Section, DirectoryInfo)"/>
        /// <seealso cref="IncludedConfigViewModel"/>
        private IncludedConfigViewModel[] CreateIncludedConfigsMenuItems(string baseDir, string sectionName = "")
        {
            DirectoryInfo di = new(baseDir);

            // Find all subdirectories and config files
            DirectoryInfo[] subDirectories = di.GetDirectories();
            // .tcs files are collected before .tp2 files; this order does not matter because the
            // array is sorted at the end.
            FileInfo[] configFiles = new[] { "*.tcs", "*.tp2" }.SelectMany(di.GetFiles).ToArray();

            var isRoot = string.IsNullOrEmpty(sectionName);
            int offset = 0;
            // Sized for every entry, and offset advances once per entry, so the array ends exactly
            // full.
            IncludedConfigViewModel[] rv = new IncludedConfigViewModel[subDirectories.Length + configFiles.Length];

            Dictionary<string, (string, uint)> path2DevName;
            // Labels come from [CONFIGS] at the root, or from [CONFIGS.<dir>.<subdir>] deeper in
            // the tree, inside the device INI.
            if (DataINI.TryGetSection(isRoot ? "CONFIGS" : "CONFIGS." + sectionName, out INIParser.Section section))
            {
                path2DevName = MapConfigPathsToLabels(section, di);
            }
            else
            {
                path2DevName = [];
            }

            // A user.ini file is looked for in each scanned directory, and its [CONFIGS] section
            // is read at every depth.
            string userConfigFile = Path.Combine(baseDir, "user.ini");
            Dictionary<string, (string, uint)> path2UserName;
            if (File.Exists(userConfigFile) &&
                new INIParser.ConfigFileReader(userConfigFile)
                .TryGetSection("CONFIGS", out INIParser.Section userSection))
            {
                path2UserName = MapConfigPathsToLabels(userSection, di);
            }
            else
            {
                path2UserName = [];
            }

            for (int i = 0; i < subDirectories.Length; i++)
            {
                var sdi = subDirectories[i];
                string sdiFullName = sdi.FullName;
                string sdiName = sdi.Name;

                // A subdirectory is scanned before its own entry is created, so the entry can hold
                // its children. The recursion ends at directories without subdirectories.
                var subsections = CreateIncludedConfigsMenuItems(sdiFullName, isRoot ? sdiName : sectionName + "." + sdiName);

                // A device-INI label takes precedence over a user.ini label for the same path. The
                // boolean passed is true only for entries listed in the device INI.
                if (path2DevName.TryGetValue(sdiFullName, out var indexName))
                {
                    rv[offset++] = new IncludedConfigViewModel(sdiFullName, indexName.Item1, true, indexName.Item2, subsections);
                }
                else if (path2UserName.TryGetValue(sdiFullName, out indexName))
                {
                    rv[offset++] = new IncludedConfigViewModel(sdiFullName, indexName.Item1, false, indexName.Item2, subsections);
                }
                else
                {
                    // Unlisted entries show the directory or file name and get index 2147483648.
                    rv[offset++] = new IncludedConfigViewModel(sdiFullName, sdiName, false, 2147483648u, subsections);
                }
            }

            for (int i = 0; i < configFiles.Length; i++)
            {
                var cf = configFiles[i];
                string cfFullName = cf.FullName; 
                string cfName = cf.Name;

                if (path2DevName.TryGetValue(cfFullName, out var indexName))
                {
                    rv[offset++] = new IncludedConfigViewModel(cfFullName, indexName.Item1, true, indexName.Item2, null);
                }
                else if (path2UserName.TryGetValue(cfFullName, out indexName))
                {
                    rv[offset++] = new IncludedConfigViewModel(cfFullName, indexName.Item1, false, indexName.Item2, null);
                }
                else
                {
                    rv[offset++] = new IncludedConfigViewModel(cfFullName, cfName, false, 2147483648u, null);
                }
            }
            // Array.Sort orders the entries with IncludedConfigViewModel.CompareTo.
            Array.Sort(rv);
            return rv;
        }
        /// <summary>
        /// Maps the full path of each listed FILE to its LABEL, which defaults to the FILE text,
        /// and to its position in the list, which becomes the sort index.
        /// </summary>
        internal static Dictionary<string, (string label, uint index)> MapConfigPathsToLabels(INIParser.Section section, DirectoryInfo di)
        {
            Dictionary<string, (string label, uint index)> path2DevName = [];

            uint devConfSize = section.GetInteger("COUNT", false, 0U);
            // A section with COUNT 0 or without COUNT contributes no entries.
            if (devConfSize == 0)
                return path2DevName;

            var parentDir = di.FullName;
            for (uint j = 0; j < devConfSize; j++)
            {
                string sndx = INIParser.INIUtilities.GetStrIndex(j);
                string path = section.GetString("FILE" + sndx, false);
                string label = section.GetString("LABEL" + sndx, true, path);
                // Paths are made absolute against the scanned directory so they match the FullName
                // values the caller looks up.
                path = Path.Combine(parentDir, path);
                // A .tcs name is rewritten to .tp2. A name that is neither a directory nor an
                // existing .tp2 file then gets .tp2 appended, so "Setup" becomes "Setup.tp2"
                // unless Setup is a subdirectory.
                if (path.EndsWith(".tcs", StringComparison.OrdinalIgnoreCase))
                    path = path[..^4] + ".tp2";
                if (!Directory.Exists(path))
                {
                    if (!(path.EndsWith(".tp2", StringComparison.OrdinalIgnoreCase) && File.Exists(path)))
                        path += ".tp2";
                }

                // Listing the same resolved path twice makes Dictionary.Add throw.
                path2DevName.Add(path, (label, j));
            }

            return path2DevName;
        }

        /// <summary>
        /// Depth-first search of the page tree for a page whose UniqueID equals the given name. It
        /// checks each entry before its children and stops at the first match.
        /// </summary>
        internal static bool InPageTreeRecursively(ContentHostDefinition[] chds, string startPageName)
        {
            for (int i = 0; i < chds.Length; i++)
            {
                if (chds[i].UniqueID == startPageName)
                    return true;
                if (chds[i].Children.Length > 0)
                {
                    if (InPageTreeRecursively(chds[i].Children, startPageName))
                        return true;
                }
            }
            return false;
        }
    }
}
