/*
 * Backs a WPF window for viewing and editing logging options, together with a view model that
 * validates text input and keeps related limits consistent. The window takes its view model from
 * ActivityLog.ViewModel and uses it as its binding source. Its buttons open log folders or delete
 * log files by wildcard pattern, in either the active log directory or the custom one. When the
 * window closes it stores a LogOptionsRecord back into ActivityLog. The view model keeps plain
 * backing fields and a per-property error list for INotifyDataErrorInfo, and re-validates
 * dependent size fields whenever one of them changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Controls;
using Pages.Logging;
using WindowsUtilities;

namespace Pages
{
    /// <summary>
    /// Interaction logic for LogOptions.xaml
    /// </summary>
    public partial class LogOptions : Window
    {
        /// <summary>
        /// The same view model instance serves as the DataContext and as the source of the record
        /// saved in Window_Closed, so edits made through bindings are what gets saved.
        /// </summary>
        readonly LogOptionsViewModel vm;
        public LogOptions()
        {
            InitializeComponent();

            // The null-forgiving operator assumes ActivityLog.ViewModel is already set; if it is
            // null, the Tickle call below throws a NullReferenceException.
            vm = ActivityLog.ViewModel!;
            this.DataContext = vm;
            // Runs after DataContext is assigned, so the freshly attached bindings re-read every
            // listed property and any stale validation errors are cleared.
            vm.Tickle();
        }

        private void OpenCurrentLogPath_Click(object sender, RoutedEventArgs e)
        {
            ActivityLog.Touch();
            // Failures to show the file are reported through ErrorHandling at Error severity
            // instead of escaping the click handler.
            try
            {
                ShowSelectedInExplorer.FileOrFolder(vm.CurrentLogFile, false);
            }
            catch (Exception ex)
            {
                ErrorHandling.RaiseError((int)ErrorSeverity.Error, ex.Message, ex, false);
            }
        }

        private void ClearCurrentCustomLogs_Click(object sender, RoutedEventArgs e)
        {
            // Deletes only this session's files that carry the identifier; for example, identifier
            // "abc" and session "S1" give the pattern log_abc_S1_*.txt. Without the guard the
            // pattern could be built from an empty or rejected identifier.
            if (vm.IsCustomIdentifierUsedAndValid)
                ActivityLog.DeleteLogsByPattern(vm.CurrentLogPath, $"log_{vm.CustomIdentifier}_{vm.SessionID}_*.txt");
        }

        private void ClearCurrentSessionLogs_Click(object sender, RoutedEventArgs e)
        {
            // The wildcard directly after "log" matches this session's files both with and without
            // an identifier, such as log_S1_1.txt and log_abc_S1_1.txt.
            ActivityLog.DeleteLogsByPattern(vm.CurrentLogPath, $"log*{vm.SessionID}_*.txt");
        }

        private void ClearCurrentAllLogs_Click(object sender, RoutedEventArgs e)
        {
            // Matches every log_*.txt file in the active directory, whatever session produced it.
            ActivityLog.DeleteLogsByPattern(vm.CurrentLogPath, "log_*.txt");
        }

        private void OpenTargetLogPath_Click(object sender, RoutedEventArgs e)
        {
            // When the custom path is switched off or still fails validation, the click does
            // nothing.
            if (vm.IsCustomLogPathUsedAndValid)
            {
                try
                {
                    // With UseShellExecute and the "open" verb, the folder path is passed to the
                    // shell, which opens it with its default handler.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = vm.CustomLogPath,
                        UseShellExecute = true,
                        Verb = "open"
                    });
                }
                catch (Exception ex)
                {
                    ErrorHandling.RaiseError((int)ErrorSeverity.Error, ex.Message, ex, false);
                }
            }
        }

        private void ClearTargetCustomLogs_Click(object sender, RoutedEventArgs e)
        {
            // Needs both a valid identifier and a valid custom path, because both appear in the
            // pattern and the directory.
            if (vm.IsCustomLogPathWithIdentifierUsedAndValid)
                ActivityLog.DeleteLogsByPattern(vm.CustomLogPath, $"log_{vm.CustomIdentifier}_{vm.SessionID}_*.txt");
        }

        private void ClearTargetSessionLogs_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same pattern as the session delete for the active directory, but applies it
            // to the custom directory.
            if (vm.IsCustomLogPathUsedAndValid)
                ActivityLog.DeleteLogsByPattern(vm.CustomLogPath, $"log*{vm.SessionID}_*.txt");
        }

        private void ClearTargetAllLogs_Click(object sender, RoutedEventArgs e)
        {
            if (vm.IsCustomLogPathUsedAndValid)
                ActivityLog.DeleteLogsByPattern(vm.CustomLogPath, "log_*.txt");
        }

        private void ResetToDefaults_Click(object sender, RoutedEventArgs e)
        {
            vm.Reset();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The record substitutes defaults for any field that still has validation errors, so
            // invalid text left in the form is not stored.
            ActivityLog.LogOptions = vm.ToLogOptionsRecord();
        }
    }

    /// <summary>
    /// A view model for the options available on the Log Options page
    /// </summary>
    public class LogOptionsViewModel : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        /// <summary>
        /// Tickle raises ErrorsChanged only for the first seven names, so the editable inputs must
        /// stay at the front of this array.
        /// </summary>
        private static readonly string[] props = {"CustomIdentifier", "CustomLogPath", "MaximumLogFileSize", "LogRotationCount",
                "MaximumLogDirectorySize", "MaximumLogFileAge", "UseCustomLogIdentifier", "ShowCustomIdentifierInTitle",
                "IsCustomLogPathUsedAndValid", "IsCustomIdentifierUsedAndValid", "IsCustomLogPathWithIdentifierUsedAndValid",
                "UseCustomLogPath", "LogPathPreview", "CurrentLogFile", "CurrentLogPath"};

        /// <summary>
        /// A key is present only while its list is non-empty, because UpdateErrors removes it on an
        /// empty result. ContainsKey therefore means the property is currently invalid, and
        /// HasErrors depends on this.
        /// </summary>
        readonly Dictionary<string, List<string>> validationErrors = [];

        bool useCustomLogIdentifier;
        bool showCustomIdentifierInTitle;
        bool useCustomLogPath;

        /// <summary>
        /// Each field holds the raw text of a rejected numeric entry so its getter echoes what the
        /// user typed. _badLFSText backs MaximumLogFileSize, _badMLFText backs LogRotationCount,
        /// _badLDSText backs MaximumLogDirectorySize and _badLFAText backs MaximumLogFileAge. A
        /// null value means the stored integer is shown.
        /// </summary>
        string? _badLFSText;
        string? _badMLFText;
        string? _badLDSText;
        string? _badLFAText;

        public event PropertyChangedEventHandler? PropertyChanged;
        public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

        public bool HasErrors => validationErrors.Count > 0;

        public IEnumerable GetErrors(string? propertyName)
        {
            // Returns the stored list for a property that has errors; for a null name or a
            // property without errors it returns null.
            if (propertyName == null || !validationErrors.TryGetValue(propertyName, out List<string>? errors))
                return null!;
            else
                return errors;
        }

        string customIdentifier = "";
        /// <summary>
        /// These start at the same AppSettings defaults that Reset restores.
        /// </summary>
        string customLogPath = AppSettings.DefaultCustomLogPath;

        int maxLogFileSize = AppSettings.DefaultLogFileSize;
        int maxLogRotationCount = AppSettings.DefaultLogRotationCount;
        int maxLogDirectorySize = AppSettings.DefaultLogDirectorySize;
        int maxLogFileAge = AppSettings.DefaultLogAge;

        public LogOptionsViewModel()
        { }

        /// <summary>
        /// Writes the fields directly and skips the setters, so no validation runs. Tickle then
        /// clears all errors, which means loaded values are treated as valid until they are edited.
        /// </summary>
        public void FromLogOptionsRecord(LogOptionsRecord record)
        {
            customIdentifier = record.CustomID;
            customLogPath = record.CustomLogPath;
            maxLogFileSize = record.MaxLogFileSize;
            maxLogRotationCount = record.MaxLogRotationCount;
            maxLogDirectorySize = record.MaxLogDirectorySize;
            maxLogFileAge = record.MaxLogFileAge;
            useCustomLogIdentifier = record.UseCustomID;
            showCustomIdentifierInTitle = record.ShowCustomID;
            useCustomLogPath = record.UseCustomPath;

            Tickle();
        }

        /// <summary>
        /// Each group of fields that has errors falls back to defaults: the identifier with its two
        /// flags, the path with its flag, the three size limits together, and the file age on its
        /// own. For example, an error on the rotation count alone also resets the file size and the
        /// directory size.
        /// </summary>
        public LogOptionsRecord ToLogOptionsRecord()
        {
            string CustomID;
            bool UseCustomID;
            bool ShowCustomID;

            if (validationErrors.ContainsKey(nameof(CustomIdentifier)))
            {
                CustomID = "";
                UseCustomID = false;
                ShowCustomID = false;
            }
            else
            {
                CustomID = customIdentifier;
                UseCustomID = useCustomLogIdentifier;
                ShowCustomID = showCustomIdentifierInTitle;
            }

            string CustomLogPath;
            bool UseCustomPath;

            // A disabled custom path is saved as FilePaths.LogDir with the flag off, so the custom
            // path text is not kept.
            if (!useCustomLogPath || validationErrors.ContainsKey(nameof(CustomLogPath)))
            {
                CustomLogPath = FilePaths.LogDir;
                UseCustomPath = false;
            }
            else
            {
                CustomLogPath = customLogPath;
                UseCustomPath = useCustomLogPath;
            }

            int MaxLogFileSize;
            int MaxLogDirectorySize;
            int MaxLogRotationCount;

            // The three limits bound one another, because the minimum directory size is file size
            // times rotation count. Keeping a valid value alongside a defaulted one could break
            // that relation.
            if (validationErrors.ContainsKey(nameof(MaximumLogFileSize)) ||
                validationErrors.ContainsKey(nameof(LogRotationCount)) ||
                validationErrors.ContainsKey(nameof(MaximumLogDirectorySize)))
            {
                MaxLogFileSize = AppSettings.DefaultLogFileSize;
                MaxLogDirectorySize = AppSettings.DefaultLogDirectorySize;
                MaxLogRotationCount = AppSettings.DefaultLogRotationCount;
            }
            else
            {
                MaxLogFileSize = maxLogFileSize;
                MaxLogDirectorySize = maxLogDirectorySize;
                MaxLogRotationCount = maxLogRotationCount;
            }

            int MaxLogFileAge = validationErrors.ContainsKey(nameof(MaximumLogFileAge)) ? AppSettings.DefaultLogAge : maxLogFileAge;

            // SessionID is read live from ActivityLog rather than stored in the view model.
            return new LogOptionsRecord(
                SessionID,
                CustomID,
                CustomLogPath,
                MaxLogFileSize,
                MaxLogRotationCount,
                MaxLogDirectorySize,
                MaxLogFileAge,
                UseCustomID,
                ShowCustomID,
                UseCustomPath);
        }

        public void Reset()
        {
            customIdentifier = "";
            customLogPath = AppSettings.DefaultCustomLogPath;
            maxLogFileSize = AppSettings.DefaultLogFileSize;
            maxLogRotationCount = AppSettings.DefaultLogRotationCount;
            maxLogDirectorySize = AppSettings.DefaultLogDirectorySize;
            maxLogFileAge = AppSettings.DefaultLogAge;
            useCustomLogIdentifier = false;
            showCustomIdentifierInTitle = false;
            useCustomLogPath = false;
            // The rejected-text fields must be cleared, or the getters would keep showing the old
            // invalid input instead of the defaults.
            _badLFSText = _badMLFText = _badLDSText = _badLFAText = null;
            Tickle();
        }

        /// <summary>
        /// Raises PropertyChanged for every name in props, then clears all errors without
        /// re-validating, and finally announces the error change so bound controls drop their error
        /// display.
        /// </summary>
        public void Tickle()
        {
            foreach (string p in props)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
            validationErrors.Clear();
            // The count 7 covers the editable inputs at the front of props, CustomIdentifier
            // through UseCustomLogIdentifier.
            for (int i = 0; i < 7; i++)
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(props[i]));
        }

        private void UpdateErrors(string p, List<string> errors)
        {
            if (errors.Count > 0)
            {
                // Skips both the replacement and the event when the new messages equal the stored
                // ones, which avoids redundant ErrorsChanged notifications on repeated edits.
                if (validationErrors.TryGetValue(p, out List<string>? prev) && errors.SequenceEqual(prev))
                    return;
                validationErrors[p] = errors;
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(p));
            }
            else if (validationErrors.Remove(p))
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(p));
        }

        public string CustomIdentifier
        {
            get => customIdentifier;
            set
            {
                if (value != customIdentifier)
                {
                    customIdentifier = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CustomIdentifier)));

                    // The identifier is validated only while it is in use; otherwise the empty
                    // list clears any earlier error. The three dependent properties are refreshed
                    // after the error state changes, since they read it.
                    UpdateErrors(nameof(CustomIdentifier), useCustomLogIdentifier ? ValidateCustomIdentifier(customIdentifier) : []);

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCustomIdentifierUsedAndValid)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCustomLogPathWithIdentifierUsedAndValid)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogPathPreview)));
                }
            }
        }

        /// <summary>
        /// Cached once, because the validator runs on every change to the identifier.
        /// </summary>
        static readonly char[] invalidFileNameChars = Path.GetInvalidFileNameChars();

        /// <summary>
        /// Empty input returns at once with a single message. Otherwise the length check and the
        /// character check are independent, so a 41-character identifier containing '|' produces
        /// two messages. The character message lists only the printable forbidden characters and
        /// describes the control characters in words.
        /// </summary>
        public static List<string> ValidateCustomIdentifier(string customIdentifier)
        {
            List<string> result = [];
            if (string.IsNullOrEmpty(customIdentifier))
            {
                result.Add("Identifier must be > 0 and ≤ 40 characters.");
                return result;
            }
            if (customIdentifier.Length > 40)
            {
                result.Add("Identifier must be > 0 and ≤ 40 characters.");
            }
            if (customIdentifier.IndexOfAny(invalidFileNameChars) >= 0)
                result.Add($"Identifier may not contain any forbidden Windows path characters ({string.Join(", ", invalidFileNameChars.Where(x=>x>0x1f))}" +
                    $", or ascii control characters < 0x1f).");
            return result;
        }

        public string CustomLogPath
        {
            get => customLogPath;
            set
            {
                if (value != customLogPath)
                {
                    customLogPath = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CustomLogPath)));

                    // As with the identifier, the path is checked only while the custom path is
                    // enabled. The check touches the file system each time this setter runs.
                    UpdateErrors(nameof(CustomLogPath), useCustomLogPath ? ValidateCustomLogPath(customLogPath) : []);

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCustomLogPathUsedAndValid)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCustomIdentifierUsedAndValid)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCustomLogPathWithIdentifierUsedAndValid)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogPathPreview)));

                }
            }
        }

        /// <summary>
        /// Stops at the first failing stage: empty input, a directory that does not exist, an error
        /// in the security helper, then missing rights. An empty list means the path is valid.
        /// </summary>
        public static List<string> ValidateCustomLogPath(string logPath)
        {
            List<string> result = [];
            if (string.IsNullOrEmpty(logPath))
            {
                result.Add("Log Path may not be empty.");
                return result;
            }
            if (!Directory.Exists(logPath))
            {
                result.Add("Log Path must already exist.");
                return result;
            }
            DirectoryInfo info = new DirectoryInfo(logPath);

            CurrentUserSecurity sec = new CurrentUserSecurity();
            // The full helper error is raised at Information severity. The validation message
            // keeps only the text before the first "\n\n" in LastError.
            if (sec.HasError)
            {
                ErrorHandling.RaiseError((int)ErrorSeverity.Information, sec.LastError, null, true);
                result.Add($"Unable to validate directory permissions: {sec.LastError[..sec.LastError.IndexOf("\n\n")]}");
                sec.ResetError();
                return result;
            }
            // Check to see if the current process has access to the directory 
            if (!sec.HasAccess(info, FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData
                    | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ReadAttributes
                    | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ReadPermissions))
            {
                result.Add($"File permissions (Read, Write, Delete) have not been granted for the target log path.");
                // The access check may itself record an error; in that case its detail is added as
                // a second message after the rights message.
                if (sec.HasError)
                {
                    ErrorHandling.RaiseError((int)ErrorSeverity.Information, sec.LastError, null, true);
                    result.Add($"Unable to validate directory permissions: {sec.LastError[..sec.LastError.IndexOf("\n\n")]}");
                    sec.ResetError();
                }
                return result;
            }

            return result;
        }

        /// <summary>
        /// Sets result to -1 to tell the setters the text did not parse. A number outside the range
        /// still comes back in result along with an error, so the setters can store it. For
        /// example, with min 1, "0" returns 0 and a range message.
        /// </summary>
        private static List<string> ValidateInteger(string propertyUIName, string value, int min, int max, out int result)
        {
            result = -1;

            List<string> res = [];

            if (string.IsNullOrEmpty(value))
            {
                res.Add($"{propertyUIName} value must be a decimal integer.");
                return res;
            }

            // NumberStyles.None allows digits only, so "-5", " 5", "1,000" and overflowing input
            // such as "99999999999" all fail with the decimal-characters message.
            if (!int.TryParse(value, NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out result))
            {
                // TryParse leaves 0 on failure, so this line restores the -1 marker the setters
                // test for.
                result = -1;
                res.Add($"{propertyUIName} value may only contain decimal characters 0-9.");
            }
            else if (result < min || result > max)
                res.Add($"{propertyUIName} value must be ≥ {min} and ≤ {max}.");

            return res;
        }

        public string MaximumLogFileSize
        {
            get => _badLFSText ?? maxLogFileSize.ToString();
            set
            {
                // The upper bound comes from the current directory size and rotation count. For
                // example, 100 divided by 5 gives 20, so "25" is stored as 25 and flagged, while
                // "abc" keeps its text and leaves the number unchanged.
                List<string> errors = ValidateMaximumLogFileSize(value, 1, MaximumPossibleLogFileSize, out int result);
                UpdateErrors(nameof(MaximumLogFileSize), errors);
                if (result == -1)
                {
                    _badLFSText = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaximumLogFileSize)));
                }
                else if (result != maxLogFileSize || _badLFSText != null)
                {
                    maxLogFileSize = result;
                    // Numeric but out-of-range input keeps its text for display, while the integer
                    // is still stored and feeds the derived limits.
                    _badLFSText = errors.Count > 0 ? value : null;

                    // Note that this change may make MinimumLogDirectorySize different 
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaximumLogFileSize)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MinimumLogDirectorySize)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DirectoryRange)));

                    // Also we have to fire off a requirement to recheck MaximumLogDirectorySize
                    errors = ValidateMaximumLogDirectorySize(MaximumLogDirectorySize, MinimumLogDirectorySize, 1000, out int _);
                    UpdateErrors(nameof(MaximumLogDirectorySize), errors);
                }
            }
        }

        public static List<string> ValidateMaximumLogFileSize(string value, int min, int max, out int parsed)
            => ValidateInteger("Maximum Log File Size", value, min, max, out parsed);

        public string LogRotationCount
        {
            get => _badMLFText ?? maxLogRotationCount.ToString();
            set
            {
                // Rotation counts are limited to 2 through 10.
                List<string> errors = ValidateLogRotationCount(value, 2, 10, out int result);
                UpdateErrors(nameof(LogRotationCount), errors);
                if (result == -1)
                {
                    _badMLFText = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogRotationCount)));
                }
                else if (result != maxLogRotationCount || _badMLFText != null)
                {
                    maxLogRotationCount = result;
                    _badMLFText = errors.Count > 0 ? value : null;

                    // Note that this change may make both MinimumLogDirectorySize and MaximumPossibleLogFileSize different 
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogRotationCount)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MinimumLogDirectorySize)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DirectoryRange)));

                    // Rotation count is the divisor in MaximumPossibleLogFileSize and a factor in
                    // MinimumLogDirectorySize. For example, with file size 10 and directory size
                    // 100, changing the count from 5 to 2 moves the minimum from 50 to 20 and the
                    // maximum file size from 20 to 50, so both fields are checked again.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaximumPossibleLogFileSize)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileRange)));

                    // Also we have to fire off requirements to recheck MaximumLogFileSize and MaximumLogDirectorySize
                    errors = ValidateMaximumLogFileSize(MaximumLogFileSize,1, MaximumPossibleLogFileSize, out int _);
                    UpdateErrors(nameof(MaximumLogFileSize), errors);
                    errors = ValidateMaximumLogDirectorySize(MaximumLogDirectorySize, MinimumLogDirectorySize, 1000, out int _);
                    UpdateErrors(nameof(MaximumLogDirectorySize), errors);
                }
            }
        }

        public static List<string> ValidateLogRotationCount(string value, int min, int max, out int parsed)
            => ValidateInteger("Maximum Log Rotation Count", value, min, max, out parsed);

        public string MaximumLogDirectorySize
        {
            get => _badLDSText ?? maxLogDirectorySize.ToString();
            set
            {
                // The lower bound is file size times rotation count; with 10 and 5, "40" parses,
                // is stored and is flagged as out of range.
                List<string> errors = ValidateMaximumLogDirectorySize(value, MinimumLogDirectorySize, 1000, out int result);
                UpdateErrors(nameof(MaximumLogDirectorySize), errors);
                if (result == -1)
                {
                    _badLDSText = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaximumLogDirectorySize)));
                }
                else if (result != maxLogDirectorySize || _badLDSText != null)
                {
                    maxLogDirectorySize = result;
                    _badLDSText = errors.Count > 0 ? value : null;

                    // Note that this change may make MaximumPossibleLogFileSize different 
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaximumLogDirectorySize)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaximumPossibleLogFileSize)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileRange)));

                    // Also we have to fire off a requirement to recheck MaximumLogFileSize
                    errors = ValidateMaximumLogFileSize(MaximumLogFileSize,1, MaximumPossibleLogFileSize, out int _);
                    UpdateErrors(nameof(MaximumLogFileSize), errors);
                }
            }
        }

        public static List<string> ValidateMaximumLogDirectorySize(string value, int min, int max, out int parsed)
        => ValidateInteger("Maximum Log Directory Total Size", value, min, max, out parsed);

        public string MaximumLogFileAge
        {
            get => _badLFAText ?? maxLogFileAge.ToString();
            set
            {
                // File age has a fixed range of 1 to 1000 and no dependent values, so only its own
                // notification is raised.
                List<string> errors = ValidateMaximumLogFileAge(value, 1, 1000, out int result);
                UpdateErrors(nameof(MaximumLogFileAge), errors);
                if (result == -1)
                {
                    _badLFAText = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaximumLogFileAge)));
                }
                else if (result != maxLogFileAge || _badLFAText != null)
                {
                    maxLogFileAge = result;
                    _badLFAText = errors.Count > 0 ? value : null;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaximumLogFileAge)));
                }
            }
        }

        public static List<string> ValidateMaximumLogFileAge(string value, int min, int max, out int parsed)
            => ValidateInteger("Maximum Log Directory File Age", value, min, max, out parsed);

        public bool UseCustomLogIdentifier
        { 
            get => useCustomLogIdentifier;
            set
            {
                if (value != useCustomLogIdentifier)
                {
                    useCustomLogIdentifier = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseCustomLogIdentifier)));

                    // Switching the identifier on validates the current text; switching it off
                    // clears its error. After that the saved record keeps the text but sets its
                    // flag to false.
                    UpdateErrors(nameof(CustomIdentifier), useCustomLogIdentifier ? ValidateCustomIdentifier(customIdentifier) : []);

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCustomIdentifierUsedAndValid)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCustomLogPathWithIdentifierUsedAndValid)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogPathPreview)));
                }
            }
        }

        public bool ShowCustomIdentifierInTitle
        {
            get => showCustomIdentifierInTitle;
            set
            {
                if (value != showCustomIdentifierInTitle)
                {
                    showCustomIdentifierInTitle = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowCustomIdentifierInTitle)));
                }
            }
        }
        public bool UseCustomLogPath
        {
            get => useCustomLogPath;
            set
            {
                if (value != useCustomLogPath)
                {
                    useCustomLogPath = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseCustomLogPath)));

                    // Switching the custom path on runs the file-system checks on the current
                    // path; switching it off clears the error.
                    UpdateErrors(nameof(CustomLogPath), useCustomLogPath ? ValidateCustomLogPath(customLogPath) : []);

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCustomLogPathUsedAndValid)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCustomIdentifierUsedAndValid)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCustomLogPathWithIdentifierUsedAndValid)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogPathPreview)));

                }
            }
        }

        /// <summary>
        /// For example, file size 10 with rotation count 5 gives 50.
        /// </summary>
        public int MinimumLogDirectorySize => maxLogFileSize * maxLogRotationCount;

        /// <summary>
        /// Uses integer division, so 100 with a count of 3 gives 33. The zero guard is reachable,
        /// because "0" parses, fails the range check and is still stored by the rotation-count
        /// setter.
        /// </summary>
        public int MaximumPossibleLogFileSize => maxLogRotationCount == 0 ? 1 : maxLogDirectorySize / maxLogRotationCount;

        /// <summary>
        /// The 1000 matches the fixed upper bound passed to every directory-size validation.
        /// </summary>
        public string DirectoryRange => $"({MinimumLogDirectorySize} - 1000)";

        public string FileRange => $"(1 - {MaximumPossibleLogFileSize})";

        /// <summary>
        /// "Used and valid" means the feature is switched on and its property currently has no
        /// error entry.
        /// </summary>
        public bool IsCustomLogPathUsedAndValid => useCustomLogPath && !validationErrors.ContainsKey(nameof(CustomLogPath));

        public bool IsCustomIdentifierUsedAndValid => useCustomLogIdentifier && !validationErrors.ContainsKey(nameof(CustomIdentifier));

        public bool IsCustomLogPathWithIdentifierUsedAndValid => IsCustomIdentifierUsedAndValid && IsCustomLogPathUsedAndValid;

        /// <summary>
        /// Shows the directory and file name that would be used. It falls back to FilePaths.LogDir
        /// when the custom path is off or invalid, and leaves out the identifier under the same
        /// conditions for the identifier. With identifier "abc" and session "S1" the name is
        /// log_abc_S1_###.txt, where ### stays as literal text.
        /// </summary>
        public string LogPathPreview
        {
            get
            {
                if (useCustomLogPath && !validationErrors.ContainsKey(nameof(CustomLogPath)))
                {
                    // FullName resolves a relative path against the process's current directory,
                    // so the preview shows an absolute path.
                    DirectoryInfo di = new DirectoryInfo(customLogPath);
                    if (useCustomLogIdentifier && !validationErrors.ContainsKey(nameof(CustomIdentifier)))
                    {
                        return $"{di.FullName}\\log_{customIdentifier}_{SessionID}_###.txt";
                    }
                    else
                    {
                        return $"{di.FullName}\\log_{SessionID}_###.txt";
                    }
                }
                else
                {
                    if (useCustomLogIdentifier && !validationErrors.ContainsKey(nameof(CustomIdentifier)))
                    {
                        return $"{FilePaths.LogDir}\\log_{customIdentifier}_{SessionID}_###.txt";
                    }
                    else
                    {
                        return $"{FilePaths.LogDir}\\log_{SessionID}_###.txt";
                    }
                }
            }
        }

        /// <summary>
        /// These pass-through properties read ActivityLog on every access, so the values stay
        /// current whenever the window is refreshed.
        /// </summary>
        public string SessionID => ActivityLog.SessionID;

        public string? CurrentLogFile => ActivityLog.CurrentLogFile;

        public string? CurrentLogPath => ActivityLog.CurrentLogPath;
    }
}
