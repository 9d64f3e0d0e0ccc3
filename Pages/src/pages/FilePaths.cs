using INIParser;
using Pages.Logging;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace Pages
{
    /// <summary>
    /// Provides safe access to common application file locations.
    /// </summary>
    /// <remarks>FilePaths is a static class that centralizes commonly used directory paths for the application,
    /// simplifying file access and improving maintainability. Use the provided properties to obtain paths for
    /// application data, profiles, temporary files, and settings without hardcoding file system locations.</remarks>
    public static class FilePaths
    {


        /// <summary>
        /// Cross-reference throughout TICSPro. Maps a specific device version (from device.ini)
        /// to a location (folder) on the machine where it is located.
        /// </summary>
#pragma warning disable CA1861 // Prefer 'static readonly' fields over constant array arguments
        public static readonly Dictionary<(string Name, Version Version), DeviceInfo> AllDevices = [];
#pragma warning restore CA1861 // Prefer 'static readonly' fields over constant array arguments

        /// <summary>
        /// Directory to the local application data directory,<br/>
        /// following: C:\Users\!CurrentUser!\AppData\Local\CalteZa\TICS Pro 2\
        /// </summary>
        public static readonly string AppDataDir;

        /// <summary>
        /// Directory containing the device profiles.<br/>
        /// Defaults to DefaultProfilesDir.
        /// </summary>
        public static string ProfilesDir
        {
            // Throws only while unset; the static constructor always assigns it, so callers
            // outside the constructor see a value.
            [return: NotNull] get => profilesdir ?? throw new NullReferenceException("Cannot get ProfilesDir: not initialized.");
            [param: DisallowNull]
            set
            {
                profilesdir = value ?? throw new ArgumentNullException(nameof(value), "Cannot set ProfilesDir to null.");
            }
        }

        private static string? profilesdir; // do not set directly - use ProfilesDir

        /// <summary>
        /// Represents the location of the logs for this session.
        /// </summary>
        public static string LogDir { get; set; }

        /// <summary>
        /// Directory to the location of the TCB (Application Data directory, not configurable by the user).
        /// </summary>
        public static readonly string TcbDir;

        public static readonly string Py3DataDir;

        public static readonly string Py3DeployDir;

        /// <summary>
        /// Default directory of the device profiles, in the common application data directory.
        /// </summary>
        public static readonly string DefaultProfilesDir;

        /// <summary>
        /// File path to ipy_stdlib.zip
        /// </summary>
        public static readonly string StdLib;

        /// <summary>
        /// History file path.
        /// </summary>
        public static string HistoryINI { get; private set; }

        /// <summary>
        /// Settings file path.
        /// </summary>
        public static readonly string SettingsINI;

        /// <summary>
        /// Absolute path to the application's base directory.
        /// </summary>
        public static readonly string AppDir;

        // constructor
        static FilePaths()
        {
            // The same subfolder is used under both the common and the per-user application data
            // folders.
            string pub = Path.Combine("CalteZa", "TICS Pro 2");


            //set the application directory
            AppDir = AppDomain.CurrentDomain.BaseDirectory;

            // set default profile paths
            Py3DataDir = Path.Combine(AppDir, "py3");
            DefaultProfilesDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), pub, "Profiles");
            AppDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), pub);
            // Logs go under the system temp folder, so they are per machine user and can be
            // cleared by the OS.
            LogDir = Path.Combine(Path.GetTempPath(), "TICS Pro 2");

            //if any of these do not exist, create them
            TcbDir = Path.Combine(AppDataDir, "tcb");
            Py3DeployDir = Path.Combine(AppDataDir, "py3_deploy");

            if (!Directory.Exists(AppDataDir))
            {
                Directory.CreateDirectory(AppDataDir);
            }

            if (!Directory.Exists(TcbDir))
            {
                Directory.CreateDirectory(TcbDir);
            }
            if (!Directory.Exists(LogDir))
            {
                Directory.CreateDirectory(LogDir);
            }

            StdLib = Path.Combine(AppDir, "ipy_stdlib.zip");
            HistoryINI = Path.Combine(AppDataDir, "history.ini");
            SettingsINI = Path.Combine(AppDataDir, "settings.ini");
            // Assigned last so that the ProfilesDir getter never throws once the type has been
            // initialized.
            ProfilesDir = DefaultProfilesDir;
        }

        
        /// <summary>
        /// From a device directory (containing a device.ini), creates a corresponding
        /// DeviceInfo object.
        /// </summary>
        /// <param name="deviceDirectory">Directory containing a device.ini file describing a device.</param>
        /// <returns>The device information, or null if the INI could not be read.</returns>
        static DeviceInfo? CreateDeviceInfo(string deviceDirectory, string iniPath, bool importingDevice = false)
        {
            //open device.ini
            ConfigFileReader devIni;

            try
            {
                devIni = new(iniPath);
            }
            catch (Exception e)
            {
                // On import, iniPath is a temporary extracted copy, so the message names the
                // archive instead.
                ErrorHandling.RaiseError(1000, "Unable to parse \"" + (importingDevice ? deviceDirectory + "\" file \"device.ini" : iniPath) + "\" as INI - see error log for details.", e, true);
                return null;
            }

            // grab metadata
            if (!devIni.TryGetSection("METADATA", out var md))
            {
                ErrorHandling.RaiseError(1000, $"Device INI {(importingDevice ? "within " : "")}\"{(importingDevice ? deviceDirectory : iniPath)}\" missing required [METADATA] section - skipping.", skipPopup: true);
                return null;
            }

            // parse stats, create device info
            string deviceName, deviceLabel, family;
            Version deviceVersion, minDeviceVer, minBinVer;
            string[] menuPath;
            bool usesPy3;

            try
            {
                // read fields
                deviceName = md.GetString("NAME", false);
                // LABEL and FAMILY fall back to NAME when absent.
                deviceLabel = md.GetString("LABEL", true, deviceName);
                family = md.GetString("FAMILY", true, deviceName);
                usesPy3 = md.GetBoolean("USES_PY3", true);

                string versionString = md.GetString("VERSION", false);
                if (!Version.TryParse(versionString, out deviceVersion))
                {
                    throw new FormatException(md.OnKeyError("VERSION") + $"Cannot parse value \"{versionString}\" as Version.");
                }
                // Build is -1 when only two components are given, so "1.2" is rejected here.
                if (deviceVersion.Build == -1)
                {
                    throw new FormatException(md.OnKeyError("VERSION") + $"Value \"{versionString}\" must specify Major, Minor, and Build portions.");
                }
                if (deviceVersion.Revision != -1)
                {
                    deviceVersion = new(deviceVersion.Major, deviceVersion.Minor, deviceVersion.Build);
                }

                versionString = md.GetString("MINIMUM_DEVICE_VERSION", false);
                if (!Version.TryParse(versionString, out minDeviceVer))
                {
                    throw new FormatException(md.OnKeyError("MINIMUM_DEVICE_VERSION") + $"Cannot parse value \"{versionString}\" as Version.");
                }
                if (minDeviceVer.Build == -1)
                {
                    throw new FormatException(md.OnKeyError("MINIMUM_DEVICE_VERSION") + $"Value \"{versionString}\" must specify Major, Minor, and Build portions.");
                }
                if (minDeviceVer.Revision != -1)
                {
                    minDeviceVer = new(minDeviceVer.Major, minDeviceVer.Minor, minDeviceVer.Build);
                }

                versionString = md.GetString("MINIMUM_BINARY_VERSION", false);
                if (!Version.TryParse(versionString, out minBinVer))
                {
                    throw new FormatException(md.OnKeyError("MINIMUM_BINARY_VERSION") + $"Cannot parse value \"{versionString}\" as Version.");
                }
                if (minBinVer.Build == -1)
                {
                    throw new FormatException(md.OnKeyError("MINIMUM_BINARY_VERSION") + $"Value \"{versionString}\" must specify Major, Minor, and Build portions.");
                }
                if (minBinVer.Revision != -1)
                {
                    minBinVer = new(minBinVer.Major, minBinVer.Minor, minBinVer.Build);
                }

                // A missing MENU_PATH yields an empty array, never null.
                if (!md.TryGetStringArray("MENU_PATH", out menuPath))
                {
                    menuPath = Array.Empty<string>();
                }
            }
            catch (Exception e)
            {
                // Any failure while reading metadata skips this device instead of aborting the
                // caller's scan.
                ErrorHandling.RaiseError(1003, e.Message, e, true);
                return null;
            }

            // first get primary INI from the PRIMARY_INI field (or basefile)


            if (!TryCreateDevicePaths(md, importingDevice ? string.Empty : deviceDirectory, deviceName, out
                string? primaryINI, out string? defStartConfig, importingDevice))
                return null;

            //return the stats
            return new()
            {
                Name = deviceName,
                Label = deviceLabel,
                Family = family,
                Version = deviceVersion,
                MinimumCompatibleDeviceVersion = minDeviceVer,
                MinimumCompatibleBinaryVersion = minBinVer,
                DeviceDirectory = importingDevice ? string.Empty : deviceDirectory,
                PrimaryINI = primaryINI,
                DefaultStartupConfig = defStartConfig,
                MenuPath = menuPath,
                UsesPy3 = usesPy3
            };
        }
        static bool TryCreateDevicePaths(Section metadata, string deviceDirectory, string deviceName, out string? primaryINI, out string? defaultStartupConfig, bool importDevice = false)
        {
            primaryINI = null;
            defaultStartupConfig = null;

            // During import, paths are built relative to the archive root, with no directory
            // prefix.
            if (importDevice) deviceDirectory = string.Empty;

            var attemptBasefile = Path.Combine(deviceDirectory, deviceName + ".ini");

            // PRIMARY_INI takes precedence; the basefile key is consulted only when PRIMARY_INI is
            // absent.
            var key = metadata.HasKey("PRIMARY_INI") ? "PRIMARY_INI" : "basefile";

            if (metadata.TryGetString(key, out var primINIFile, ""))
            {
                // first do PRIMARY_INI, as it is primary
                if (primINIFile.EndsWith(".ini", StringComparison.OrdinalIgnoreCase))
                {
                    primaryINI = Path.Combine(deviceDirectory, primINIFile);
                }
                else
                {
                    primaryINI = Path.Combine(deviceDirectory, primINIFile + ".ini");
                }

                // Existence checks are skipped on import because the files are still inside the
                // archive.
                if (!importDevice && !File.Exists(primaryINI))
                {
                    // if it does not exist, try and fallback to basefile
                    string missingINI = primaryINI;
                    // When the named INI is missing but "<NAME>.ini" exists, the method succeeds
                    // with primaryINI left null.
                    primaryINI = null;

                    if (!File.Exists(attemptBasefile))
                    {
                        ErrorHandling.RaiseError(1000, $"\"{metadata.Reader.FileName}\" [{metadata.SectionName}].{key}={primINIFile}, but \"{missingINI}\" does not exist and fallback \"{attemptBasefile}\" also does not exist.", skipPopup: true);
                        return false;
                    }
                }
            }
            else if (!importDevice)
            {
                // PRIMARY_INI and basefile do not exist - check if ~basefile~ does to fallback
                if (!File.Exists(attemptBasefile))
                {
                    ErrorHandling.RaiseError(1000, $"\"{metadata.Reader.FileName}\" [{metadata.SectionName}].PRIMARY_INI and alternate [{metadata.SectionName}].basefile do not exist, and fallback \"{attemptBasefile}\" also does not exist.", skipPopup: true);
                    return false;
                }
            }

            // now for recommended startup config
            if (metadata.TryGetString("DEFAULT_STARTUP_CONFIG", out var dfStConfig, ""))
            {
                // Normalizes separators and strips a two-character "./" or ".\" prefix, e.g.
                // "./sub/a.tcs" becomes "sub\a.tcs".
                dfStConfig = dfStConfig.Replace("/", "\\");
                if (dfStConfig.StartsWith('.')) dfStConfig = dfStConfig[2..];
                // Empty entries are dropped so doubled separators do not produce empty path parts.
                // Combining the parts keeps a leading separator from rooting the path and
                // discarding deviceDirectory.
                var dfStConfigArr = dfStConfig.Split('\\', StringSplitOptions.RemoveEmptyEntries);
                // "sub\a.tcs" resolves to "<deviceDirectory>\configs\sub\a.tcs".
                defaultStartupConfig = Path.Combine(deviceDirectory, "configs", Path.Combine(dfStConfigArr));

                if (!importDevice && !File.Exists(defaultStartupConfig))
                {
                    ErrorHandling.RaiseError(1003, $"\"{metadata.Reader.FileName}\" [{metadata.SectionName}].DEFAULT_STARTUP_CONFIG={dfStConfig}, but path \"{defaultStartupConfig}\" does not exist.", skipPopup: true);
                    defaultStartupConfig = null;

                    // this doesn't have to be an error,
                    // it's not uncommon that older versions don't have a DEFAULT_STARTUP_CONFIG
                }
            }
            
            // Success does not imply primaryINI or defaultStartupConfig is non-null.
            return true;
        }


        /// <summary>
        /// Recursively walks a directory and adds every device found in it to AllDevices.
        /// </summary>
        static void WalkDirectoryAndAddDevices(string path)
        {
            foreach (var dir in Directory.EnumerateDirectories(path))
            {
                // if device.ini is available here, add a device
                var infoFile = Path.Combine(dir, "device.ini");
                // A folder holding device.ini is treated as a leaf, so folders below it are never
                // searched for further devices.
                if (File.Exists(infoFile))
                {
                    var device = CreateDeviceInfo(dir, infoFile);
                    if (device != null)
                    {
                        // On a duplicate name and version, the first one enumerated is kept and
                        // later ones are reported and skipped.
                        if (AllDevices.TryGetValue(device.Key, out var othr))
                        {
                            ErrorHandling.RaiseError(1002, $"\"{infoFile}\" indicates device \"{device.Name} v{device.Version}\" should be created, but this device already exists in \"{othr.DeviceDirectory}\".", skipPopup: true);
                        }
                        else
                        {
                            AllDevices[device.Key] = device;
                        }
                    }
                    continue;
                }

                // else check for a sub-device
                WalkDirectoryAndAddDevices(dir);
            }
        }

        /// <summary>
        /// Generates a device menu tree from the available devices and their metadata.
        /// </summary>
        /// <remarks>The returned tree structure is constructed based on the menu paths and names
        /// specified in each device's metadata. Use this method to obtain a hierarchical representation of all
        /// devices for display or navigation purposes.</remarks>
        /// <returns>A <see cref="MenuCategoryTreeNode"/> representing the hierarchical structure of device menus, with each node
        /// corresponding to a device or menu category.</returns>
        internal static MenuCategoryTreeNode GetDeviceMenuTree()
        {
            var root = new MenuCategoryTreeNode();
            foreach (DeviceInfo info in AllDevices.Values)
            {
                root.Add(info);
            }
            return root;
        }

        /// <summary>
        /// Reloads all paths to devices by walking the device folder.
        /// </summary>
        /// <exception cref="Exception">Thrown when ProfilesDir is not set.</exception>
        public static void RefreshDevicePaths()
        {
            if (string.IsNullOrEmpty(ProfilesDir)) throw new Exception("Cannot refresh device paths: FilePaths.ConfigDir not set - no built-in device location");

            // Cleared first so devices whose folders were removed do not survive a refresh.
            AllDevices.Clear();
            WalkDirectoryAndAddDevices(ProfilesDir);
        }

        /// <summary>
        /// Sets the FilePaths.ProfilesDir property - used by OptionsWindow.
        /// </summary>
        /// <param name="path">The location to the device directory.</param>
        /// <returns>An error message if the program fell back to a default profile location.</returns>
        internal static string? SetProfilesDirectory(string path)
        {
            // we might have to fallback
            string? errorMsg = null;
            // Forces the path to end in "Profiles", e.g. "D:\Data" becomes "D:\Data\Profiles". The
            // check is case-sensitive.
            if (!path.EndsWith("Profiles")) path = Path.Combine(path, "Profiles");

            if (!Directory.Exists(path))
            {
                // fall back to the default directory first,
                // and to the application directory if the default one is missing

                if (path != DefaultProfilesDir)
                {
                    // The recursive call ends after one level, since DefaultProfilesDir already
                    // ends in "Profiles". Its own message is discarded in favor of this one.
                    SetProfilesDirectory(DefaultProfilesDir);
                    errorMsg = "Paths options validation error: directory \"" + path + "\" does not exist. Falling back to default.";
                }
                else
                {
                    // ProfilesDir is assigned before the check, so it keeps this path even when
                    // the exception below is thrown.
                    ProfilesDir = Path.Combine(AppDir, "Profiles");
                    if (!Directory.Exists(ProfilesDir))
                    {
                        throw new DirectoryNotFoundException($"Neither default profile directory {DefaultProfilesDir} nor fallback profile directory {ProfilesDir} were found. TICS Pro should be closed.");
                    }
                    errorMsg = "Default path \"" + DefaultProfilesDir + "\" does not exist. Falling back to application directory.";
                }
            }
            else
            {
                ProfilesDir = path;
            }
            return errorMsg;
        }



        /// <summary>
        /// Clears the history INI stats.
        /// </summary>
        public static void MakeDefaultHistoryINI()
        {
            // Create truncates the file to empty; Close releases the handle so the file can be
            // reopened right away.
            File.Create(HistoryINI).Close();
        }

        /// <summary>
        /// Removes a device from history INI.
        /// </summary>
        /// <param name="removeDevice">Device to remove from history INI.</param>
        public static void RemoveFromHistoryINI(DeviceInfo removeDevice)
        {
            // Wraps the single device in a collection.
            RemoveFromHistoryINI([removeDevice]);
        }

        /// <summary>
        /// Removes devices from the history INI.
        /// </summary>
        /// <param name="removeDevices">Devices to remove from history INI.</param>
        public static void RemoveFromHistoryINI(ICollection<DeviceInfo> removeDevices)
        {
            if (!File.Exists(HistoryINI))
            {
                return;
            }

            // open
            var reader = new ConfigFileReader(HistoryINI);

            // which ones are removed
            List<string> sections = [];
            // Every section matching a removed device's name and version is removed, not just the
            // newest one.
            foreach (var section in reader.GetSections())
            {
                // device.ini paths don't actually matter,
                // since we just found them in the first place
                if (section.TryGetString("DEVICE", out var deviceName, "")
                    && section.TryGetString("VERSION", out var devVerString, "")
                    && Version.TryParse(devVerString, out var devVer)
                    && removeDevices.Any(x => x.Name == deviceName && x.Version == devVer)
                )
                {
                    sections.Add(section.SectionName);
                }
            }

            // delete - if nothing to delete, exit now
            if (sections.Count == 0) return;

            // The writer starts from the reader's contents, so sections not removed are written
            // back unchanged.
            var wr = new ConfigFileWriter(reader);
            foreach (var section in sections)
            {
                wr.RemoveSection(section);
            }

            wr.WriteConfiguration(HistoryINI);
        }

        /// <summary>
        /// Records time used for a specified device and version into history.INI.
        /// </summary>
        /// <param name="info">Device to record.</param>
        /// <returns>The recently used devices, most recent first.</returns>
        public static List<DeviceInfo> UpdateHistoryINI(DeviceInfo info)
        {
            // last time each recent device was used
            Dictionary<(string DeviceName, Version Version), DateTime> recentDates = new()
            {
                { info.Key, DateTime.UtcNow },
            };

            //load recent devices
            if (File.Exists(HistoryINI))
            {
                string? deviceName, devVerString;
                DateTime parsedKey;
                Version devVer;
                DeviceInfo? devInfo;

                // Sections whose names are not round-trip timestamps, or whose device is no longer
                // in AllDevices, are ignored.
                var HistoryINIreader = new ConfigFileReader(HistoryINI);
                foreach (var section in HistoryINIreader.GetSections())
                {
                    if (
                        DateTime.TryParse(section.SectionName, null, DateTimeStyles.RoundtripKind, out parsedKey)
                        && section.TryGetString("DEVICE", out deviceName, "")
                        && section.TryGetString("VERSION", out devVerString, "")
                        && Version.TryParse(devVerString, out devVer)
                        // and if the DeviceInfo corresponding to this DeviceName and DeviceVersion still exists
                        && AllDevices.TryGetValue((deviceName, devVer), out devInfo)

                    )
                    {
                        //if not there, add it when encountered
                        if (!recentDates.TryGetValue(devInfo.Key, out DateTime fnd))
                        {
                            // Keeps the latest timestamp per device, so several sections for one
                            // device collapse into one.
                            recentDates.Add(devInfo.Key, parsedKey);
                        }
                        else if (parsedKey > fnd)
                        {
                            //there - update it if the date value is larger than the current one
                            recentDates[devInfo.Key] = parsedKey;
                        }

                        // Stops at five distinct devices, counting the current one. Sections are
                        // read in file order, so the five kept are the first ones encountered, not
                        // necessarily the five newest.
                        if (recentDates.Count >= 5)
                        {
                            break;
                        }
                    }
                }


            }



            //write recent devices
            ConfigFileWriter writer = new();
            foreach (var (key, dt) in recentDates)
            {
                string devName = key.DeviceName;
                Version devVer = key.Version;
                DateTime devTime = dt;

                // The "O" round-trip format is parsed back with RoundtripKind when reading,
                // keeping the UTC kind of DateTime.UtcNow.
                string section = devTime.ToString("O");
                writer.AddSection(section);
                writer.AddKey(section, "DEVICE", devName);
                writer.AddKey(section, "VERSION", devVer.ToString());
            }
            // The file is rewritten with only the collected devices, so entries beyond five or for
            // missing devices are dropped.
            writer.WriteConfiguration(HistoryINI);

            // Sorted newest first. The indexer requires info.Key to be present in AllDevices, or
            // this throws.
            return recentDates.OrderBy(x => x.Value).Reverse().Select(x => AllDevices[x.Key]).ToList();
        }

        /// <summary>
        /// Gets the most recent (not the most recent version) of a device from history INI.
        /// </summary>
        /// <returns>The most recently used device within this application.</returns>
        public static DeviceInfo? GetMostRecentDevice()
        {
            (DateTime, DeviceInfo?) val = (DateTime.MinValue, null);
            if (File.Exists(HistoryINI))
            {
                ConfigFileReader reader = new(HistoryINI);

                foreach (var section in reader.GetSections())
                {
                    // Picks the section with the newest timestamp among those whose device still
                    // exists.
                    if (DateTime.TryParse(section.SectionName, null, DateTimeStyles.RoundtripKind, out DateTime sectionkey)
                        && section.TryGetString("DEVICE", out var deviceName, "")
                        && section.TryGetString("VERSION", out var devVerString, "")
                        && Version.TryParse(devVerString, out var devVer)
                        // and if the DeviceInfo corresponding to this DeviceName and DeviceVersion still exists
                        && AllDevices.TryGetValue((deviceName, devVer), out var devInfo)
                        && sectionkey > val.Item1)
                    {
                        val = (sectionkey, devInfo);
                    }
                }
            }
            else if (AllDevices.Count == 1)
            {
                // Without a history file, a device is returned only when exactly one is installed.
                // With a history file but no usable section, the result is null.
                val = 
                (DateTime.MinValue, AllDevices.Values.First());
            }

            return val.Item2;
        }

        /// <summary>
        /// Gets an InfoPath with a specific device name and a device version larger than all versions with the same name.
        /// </summary>
        /// <param name="deviceName">Device name to filter by.</param>
        /// <returns>The largest device information with the same name as specified.</returns>
        public static DeviceInfo? GetNewestVersionOfDevice(string deviceName)
        {
            var hits = AllDevices.Where(x => x.Key.Name == deviceName);
            if (hits.Any())
            {
                return hits.OrderBy(x => x.Value).Select(x => x.Value).First();
            }

            return null;
        }

        /// <summary>
        /// Read-only files are cleared first because a recursive Directory.Delete fails on them.
        /// </summary>
        internal static void DeleteDirectory(string path)
        {
            DirectoryInfo di = new(path);
            foreach (FileInfo f in di.GetFiles("*", SearchOption.AllDirectories))
            {
                string filePath = f.FullName;
                var attributes = File.GetAttributes(filePath);

                // 1. If the ReadOnly flag is set, remove it
                if (attributes.HasFlag(FileAttributes.ReadOnly))
                {
                    attributes &= ~FileAttributes.ReadOnly;
                    File.SetAttributes(filePath, attributes);
                }

                // 2. Now delete it
                File.Delete(filePath);
            }
            // By now only folders remain beneath path.
            Directory.Delete(path, true); // 'true' deletes subfolders and files
        }

        /// <summary>
        /// Devices are handled in order; if a deletion throws, later devices and the history file
        /// are left untouched.
        /// </summary>
        internal static void DeleteDevices(ICollection<DeviceInfo> devices)
        {
            foreach (var device in devices)
            {
                DeleteDirectory(device.DeviceDirectory);
                AllDevices.Remove(device.Key);
                Logging.ActivityLog.LogMessage($"Device \"{device.MenuLabel}\" deleted successfully.", Logging.LogLevel.Activity);
            }
            // History is rewritten once for the whole batch.
            RemoveFromHistoryINI(devices);
        }

        internal static bool TryGetDeviceInfoFromZipArchive(string zipFilePath, [NotNullWhen(true)] out DeviceInfo? deviceInfo, out DeviceInfo? existingDeviceInfo)
        {
            DeviceInfo? temp;

            deviceInfo = null;
            existingDeviceInfo = null;
            string? path = null;

            using ZipArchive archive = ZipFile.OpenRead(zipFilePath);

            // Look for the specific file within the archive
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // Check if the entry's name matches the desired file name
                if (string.Equals(entry.Name, "device.ini", StringComparison.OrdinalIgnoreCase))
                {
                    // Found it! Now extract the file
                    // Build the full destination path
                    Guid i = Guid.NewGuid();
                    // The entry is extracted under a new GUID name because ExtractToFile without
                    // overwrite throws if the target exists.
                    path = Path.Combine(LogDir, $"{i}.ini");

                    // Extract the file

                    entry.ExtractToFile(path);

                    // Only the first device.ini entry found, at any depth, is used.
                    break;
                }
            }

            if (path == null)
            {
                ErrorHandling.RaiseError(2009, $"File \"{zipFilePath}\" does not contain a \"device.ini\" entry, which is required to extract the device.", null, false);
                return false;
            }

            // Importing mode makes PrimaryINI and DefaultStartupConfig relative, so they can be
            // matched against archive entry names.
            temp = CreateDeviceInfo(zipFilePath, path, true);
            // The temporary copy is removed whether or not parsing succeeded.
            File.Delete(path);
            if (temp == null)
            {
                ErrorHandling.RaiseError(2009, $"File \"{zipFilePath}\" could not be imported because \"device.ini\" is invalid.", null, false);
                return false;
            }

            // Entries are matched by suffix because the device folder may sit at any depth inside
            // the archive.
            if (temp.PrimaryINI == null || !archive.Entries.Any(x => x.FullName.EndsWith(temp.PrimaryINI, StringComparison.OrdinalIgnoreCase)))
            {
                // Check fallback
                if (!archive.Entries.Any(x => x.FullName.EndsWith(temp.FallbackPrimaryINI, StringComparison.OrdinalIgnoreCase)))
                {
                    if (temp.PrimaryINI == null)
                    {
                        ErrorHandling.RaiseError(2009, $"File \"{zipFilePath}\" could not be imported because the default primary INI (\"{temp.FallbackPrimaryINI}\") could be located in the archive.", null, false);
                    }
                    else
                    {
                        ErrorHandling.RaiseError(2009, $"File \"{zipFilePath}\" could not be imported because neither the primary INI (\"{temp.PrimaryINI}\") nor the default fallback primary INI (\"{temp.Name}.ini\") could be located in the archive.", null, false);
                    }
                    return false;
                }
            }

            deviceInfo = temp;
            // existingDeviceInfo is non-null when the same name and version are already installed;
            // the caller decides whether to replace it.
            AllDevices.TryGetValue((temp.Name, temp.Version), out existingDeviceInfo);
            return true;
        }

        internal static DeviceInfo InstallDeviceFromZipArchive(string zipFilePath, DeviceInfo newInfo, DeviceInfo? oldInfo)
        {
            // GetFullPath resolves ".." in name or version, e.g. a name of "..\x" resolves outside
            // ProfilesDir and is rejected before anything is extracted.
            if (!IsInsideDirectory(ProfilesDir, Path.Combine(ProfilesDir, newInfo.Name, newInfo.Version.ToString())))
            {
                throw new InvalidDataException($"File \"{zipFilePath}\" could not be imported because device name \"{newInfo.Name}\" does not resolve to a location within the profiles directory.");
            }

            DirectoryInfo temp = Directory.CreateTempSubdirectory();
            // The archive is unpacked into a fresh temp folder first, so a failure here leaves
            // ProfilesDir untouched.
            ZipFile.ExtractToDirectory(zipFilePath, temp.FullName, true);

            // The device folder may be nested inside the archive, so the first folder holding
            // device.ini is used.
            string? extractedPath = GetPathToDeviceZip(temp.FullName);
            if (extractedPath == null)
            {
                throw new FileNotFoundException($"File \"{zipFilePath}\" lacks device.ini, even though it needed to have it to get this far...");
            }

            // move done folder to the right place
            string dir = Path.Combine(ProfilesDir, newInfo.Name);

            // Directory.Move needs the parent to exist and the destination itself not to exist,
            // hence these two steps.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            dir = Path.Combine(dir, newInfo.Version.ToString());

            if (Directory.Exists(dir))
            {
                DeleteDirectory(dir);
            }

            // The previous install may live in a different folder than the new one, so it is
            // removed separately.
            if (oldInfo != null && Directory.Exists(oldInfo.DeviceDirectory))
            {
                DeleteDirectory(oldInfo.DeviceDirectory);
            }
            Directory.Move(extractedPath, dir);
            // Only the extracted device folder was moved; whatever else the archive held is still
            // in temp.
            if (Directory.Exists(temp.FullName)) DeleteDirectory(temp.FullName);

            // Reread from the installed location so DeviceDirectory and the derived paths are
            // absolute rather than archive-relative.
            DeviceInfo newDevice = CreateDeviceInfo(dir, Path.Combine(dir, "device.ini")) ?? throw new Exception("Unhandled device import exception.");
            // The indexer replaces any entry with the same name and version.
            AllDevices[(newDevice.Name, newDevice.Version)] = newDevice;

            return newDevice;
        }

        private static bool IsInsideDirectory(string baseDir, string path)
        {
            string basePath = Path.GetFullPath(baseDir);
            // A trailing separator keeps "C:\Profiles" from matching a sibling such as
            // "C:\ProfilesOld". The comparison is case-insensitive.
            if (!Path.EndsInDirectorySeparator(basePath)) basePath += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Searches the specified directory and all subdirectories to locate a directory that contains a file named
        /// "device.ini".
        /// </summary>
        /// <param name="dir">The root directory to begin searching for "device.ini". Must refer to an existing directory.</param>
        /// <returns>The full path of the first directory found that contains a file named "device.ini"; otherwise, null if no
        /// such directory exists.</returns>
        internal static string? GetPathToDeviceZip(string dir)
        {
            // The root is checked before any subfolder, then the search goes depth-first and
            // returns the first match.
            if (File.Exists(Path.Combine(dir, "device.ini"))) return dir;

            foreach (var subdir in Directory.EnumerateDirectories(dir))
            {
                string? ret = GetPathToDeviceZip(subdir);
                if (ret != null) return ret;
            }

            return null;
        }
    }
}
