/*
 * Finds the settings INI file, parses it, and applies its LOG, PATHS, API and DEVICE sections in
 * that order. The file is the default FilePaths.SettingsINI, or the path given after a
 * "--settings" command-line flag. Each section reader takes the parsed file, which may be null,
 * and a shared error list. Readers add messages to that list instead of throwing, and
 * ReadSettingsINI raises everything collected as one error at the end. PATHS is read before
 * DEVICE, so the profiles directory is set and device paths are refreshed before any device
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Pages;

/// <summary>
/// Reads the application settings file and applies its sections.
/// </summary>
internal static class AppSettings
{
    public const string DefaultCustomID = "";
    public const int DefaultLogFileSize = 10;
    public const int DefaultLogRotationCount = 2;
    public const int DefaultLogDirectorySize = 100;
    public const int DefaultLogAge = 30;
    public const bool DefaultUseCustomID = false;
    public const bool DefaultShowCustomIDInTitle = false;
    public const bool DefaultUseCustomLogPath = false;
    public const string LogSection = "LOG";
    public const string UseCustomIDKey = "USE_CUSTOM_ID";
    public const string ShowCustomIDInTitleKey = "SHOW_CUSTOM_ID_IN_TITLE";
    public const string CustomIDKey = "CUSTOM_ID";
    public const string UseCustomLogPathKey = "USE_CUSTOM_LOG_PATH";
    public const string CustomLogPathKey = "CUSTOM_LOG_PATH";
    public const string MaxLogFileSizeKey = "MAX_LOG_FILE_SIZE";
    public const string MaxLogRotationCountKey = "MAX_LOG_ROTATION_COUNT";
    public const string MaxLogDirectorySizeKey = "MAX_LOG_DIRECTORY_SIZE";
    public const string MaxLogFileAgeKey = "MAX_LOG_FILE_AGE";
    public const string PathsSection = "PATHS";
    public const string ProfilesDirKey = "PROFILES";
    public const bool DefaultEnableAPIServer = false;
    public const string DefaultIPAddress = "127.0.0.1";
    public const ushort DefaultPort = 11000;
    public const string APISection = "API";
    public const string EnableAPIServerKey = "ENABLE_API_SERVER";
    public const string IPAddressKey = "IP_ADDRESS";
    public const string PortKey = "PORT";
    public const string DeviceSection = "DEVICE";
    public const string DeviceName = "DEVICE";
    public const string DeviceVersion = "VERSION";

    /// <summary>
    /// This is static readonly rather than const because its value comes from FilePaths.LogDir at
    /// run time.
    /// </summary>
    public static readonly string DefaultCustomLogPath = FilePaths.LogDir;
    /// <summary>
    /// Stays null unless ReadDeviceSection resolves a device name, with or without a version.
    /// </summary>
    public static DeviceInfo? StartupDevice = null;

    public static void ReadLogSection(INIParser.ConfigFileReader? settingsINI, List<string> errors)
    {
        // the defaults stay in force unless the section's values pass ValidateInputSettings
        Logging.ActivityLog.LogOptions = new LogOptionsRecord(Logging.ActivityLog.SessionID, DefaultCustomID, DefaultCustomLogPath, DefaultLogFileSize, DefaultLogRotationCount, DefaultLogDirectorySize, DefaultLogAge, DefaultUseCustomID, DefaultShowCustomIDInTitle, DefaultUseCustomLogPath);
        // With no file or no LOG section, the default options assigned above are the ones that
        // stay in force.
        if (settingsINI == null || !settingsINI.TryGetSection(LogSection, out INIParser.Section section))
        {
            return;
        }

        string? error;
        // String reads fall back to the defaults passed in, and their return values are not
        // checked.
        section.TryGetString(CustomIDKey, out string customID, DefaultCustomID);
        section.TryGetString(CustomLogPathKey, out string customLogPath, DefaultCustomLogPath);

        // A failed read is recorded only when it comes with a message.
        if (!section.TryGetInteger<int>(MaxLogFileSizeKey, out int maxLogFileSize, out error, DefaultLogFileSize) && error != null)
        {
            errors.Add(error);
        }

        if (!section.TryGetInteger<int>(MaxLogRotationCountKey, out int maxLogRotationCount, out error, DefaultLogRotationCount) && error != null)
        {
            errors.Add(error);
        }

        if (!section.TryGetInteger<int>(MaxLogDirectorySizeKey, out int maxLogDirectorySize, out error, DefaultLogDirectorySize) && error != null)
        {
            errors.Add(error);
        }

        if (!section.TryGetInteger<int>(MaxLogFileAgeKey, out int maxLogFileAge, out error, DefaultLogAge) && error != null)
        {
            errors.Add(error);
        }

        section.TryGetBoolean(UseCustomIDKey, out bool useCustomID, DefaultUseCustomID);
        section.TryGetBoolean(ShowCustomIDInTitleKey, out bool showCustomIDInTitle, DefaultShowCustomIDInTitle);
        section.TryGetBoolean(UseCustomLogPathKey, out bool useCustomLogPath, DefaultUseCustomLogPath);

        // The final flag is true when any error is already in the shared list. That includes
        // errors from the command line or file loading, not only the integer reads above.
        errors.AddRange(Logging.ActivityLog.ValidateInputSettings(customID, customLogPath, maxLogFileSize, maxLogRotationCount, maxLogDirectorySize, maxLogFileAge, useCustomID, showCustomIDInTitle, useCustomLogPath, errors.Count > 0));
    }

    public static void ReadPathsSection(INIParser.ConfigFileReader? settingsINI, List<string> errors)
    {
        string? error;
        // SetProfilesDirectory is called on every path. It uses DefaultProfilesDir when there is
        // no file, no PATHS section, or TryGetString returns false.
        if (settingsINI == null || !settingsINI.TryGetSection(PathsSection, out INIParser.Section section))
        {
            error = FilePaths.SetProfilesDirectory(FilePaths.DefaultProfilesDir);
        }
        else if (section.TryGetString(ProfilesDirKey, out string profilesDir, FilePaths.DefaultProfilesDir))
        {
            error = FilePaths.SetProfilesDirectory(profilesDir);
        }
        else
        {
            error = FilePaths.SetProfilesDirectory(FilePaths.DefaultProfilesDir);
        }

        if (error != null)
        {
            errors.Add(error);
        }

        // Device paths are refreshed even when SetProfilesDirectory returned an error.
        FilePaths.RefreshDevicePaths();
    }

    public static void ReadAPISection(INIParser.ConfigFileReader? settingsINI, List<string> errors)
    {
        if (settingsINI == null || !settingsINI.TryGetSection(APISection, out INIParser.Section section))
        {
            return;
        }

        // Errors added later are compared against this count, so only this section's own errors
        // block applying the settings.
        int errorCount = errors.Count;
        bool enableAPIServer = section.GetBoolean(EnableAPIServerKey, true, DefaultEnableAPIServer);
        string ipText = section.GetString(IPAddressKey, true, DefaultIPAddress);
        // On failure ipAddress stays null and a message is added.
        if (!IPAddress.TryParse(ipText, out IPAddress? ipAddress))
        {
            errors.Add(section.OnKeyError(IPAddressKey) + "\"" + ipText + "\" is not a valid IP address.");
        }

        if (!section.TryGetInteger<ushort>(PortKey, out ushort port, out string? error, DefaultPort) && error != null)
        {
            errors.Add(error);
        }

        // Any error in this section leaves the API server settings untouched. The null check also
        // narrows ipAddress for the record below.
        if (errorCount != errors.Count || ipAddress == null)
        {
            return;
        }

        // The update runs on the thread pool, and ReadAPISection returns without waiting for it to
        // finish.
        Task.Run(async () =>
        {
            await APIServer.UpdateServerSettings(new APIOptionsRecord(enableAPIServer, ipAddress, port));
        });
    }

    public static void ReadDeviceSection(INIParser.ConfigFileReader? settingsINI, List<string> errors)
    {
        if (settingsINI == null || !settingsINI.TryGetSection(DeviceSection, out INIParser.Section section))
        {
            return;
        }

        string deviceName = section.GetString(DeviceName, true, string.Empty);
        string deviceVersion = section.GetString(DeviceVersion, true, string.Empty);
        // Without a device name the section is ignored, even if VERSION is set.
        if (string.IsNullOrEmpty(deviceName))
        {
            return;
        }

        DeviceInfo? newestDevice = FilePaths.GetNewestVersionOfDevice(deviceName);
        if (newestDevice == null)
        {
            errors.Add(section.OnKeyError(DeviceName) + "\"" + deviceName + "\" is not a valid Device name.");
            return;
        }

        // A blank VERSION selects the newest version. For example, DEVICE set to a known name with
        // no VERSION sets StartupDevice to newestDevice.
        if (string.IsNullOrEmpty(deviceVersion))
        {
            StartupDevice = newestDevice;
            return;
        }

        // Version.TryParse accepts dotted numbers such as "1.2.3". The result, paired with the
        // name, forms the lookup key.
        if (!Version.TryParse(deviceVersion, out Version? version))
        {
            errors.Add(section.OnKeyError(DeviceVersion) + "\"" + deviceVersion + "\" is not a valid Major.Minor.Build Version string.");
            return;
        }

        // The lookup needs the exact (name, version) pair and writes straight into StartupDevice.
        if (!FilePaths.AllDevices.TryGetValue((deviceName, version), out StartupDevice))
        {
            errors.Add($"{section.OnKeyError(DeviceVersion)}\"{deviceVersion}\" is not a valid version of device \"{deviceName}\".");
        }
    }

    public static void ReadSettingsINI()
    {
        List<string> errors = new List<string>();
        // Element 0 is the program path, so the scan also covers it harmlessly.
        string[] args = Environment.GetCommandLineArgs();
        string settingsPath = FilePaths.SettingsINI;
        INIParser.ConfigFileReader? settingsINI = null;

        // The loop does not stop after a match, so the last "--settings" wins. For example,
        // "--settings a.ini --settings b.ini" selects b.ini.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--settings")
            {
                if (i + 1 < args.Length)
                {
                    settingsPath = args[i + 1];
                }
                else
                {
                    errors.Add("\"--settings\" command line flag is missing its argument.");
                    break;
                }
            }
        }

        // A custom path that does not exist is reported and replaced by the default path.
        if (settingsPath != FilePaths.SettingsINI && !File.Exists(settingsPath))
        {
            errors.Add("Settings file \"" + settingsPath + "\" does not exist.");
            settingsPath = FilePaths.SettingsINI;
        }

        // If the default file is missing too, settingsINI stays null. LOG then keeps its defaults,
        // PATHS uses the default directory, and API and DEVICE are skipped.
        if (File.Exists(settingsPath))
        {
            try
            {
                settingsINI = new INIParser.ConfigFileReader(settingsPath, true);
            }
            catch (Exception ex)
            {
                errors.Add("Failed to read \"" + settingsPath + "\": " + ex.Message);
                settingsINI = null;

                // Fall back to the default settings file
                if (settingsPath != FilePaths.SettingsINI && File.Exists(FilePaths.SettingsINI))
                {
                    try
                    {
                        settingsINI = new INIParser.ConfigFileReader(FilePaths.SettingsINI, true);
                    }
                    catch (Exception fallbackEx)
                    {
                        errors.Add("Failed to read \"" + FilePaths.SettingsINI + "\": " + fallbackEx.Message);
                        settingsINI = null;
                    }
                }
            }
        }

        // The order matters: the profiles directory and device paths are set in ReadPathsSection
        // before ReadDeviceSection looks devices up.
        ReadLogSection(settingsINI, errors);
        ReadPathsSection(settingsINI, errors);
        ReadAPISection(settingsINI, errors);
        ReadDeviceSection(settingsINI, errors);

        if (errors.Count > 0)
        {
            // All messages are joined with newlines into a single error.
            ErrorHandling.RaiseError(4, string.Join('\n', errors), null, false);
        }
    }
}
