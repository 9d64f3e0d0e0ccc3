/*
 * Writes log messages to rotating text files through one background consumer. LogMessage only
 * queues a batch. The task started in the static constructor takes batches in order, shows those
 * at Activity level or higher on the status bar, and appends them to CurrentLogFile under a writer
 * lock. When the file passes the size limit, it moves to the next numbered file. Rotation calls
 * ClearOldLogFiles, which prunes the directory first by age and then by total size. Assigning
 * LogOptions recomputes the directory, the limits and perhaps the file index. RotateLog reads
 * LogOptions, so options must be assigned before any rotation.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Nito.AsyncEx;

namespace Pages.Logging;

public static class ActivityLog {
    // Events:
    public delegate void LogOptionsChangedEventHandler(object sender, LogOptionsChangedEventArgs e);
    public static event LogOptionsChangedEventHandler? LogOptionsChangedEvent;

    // Statics:
    private static readonly AsyncReaderWriterLock  logLock = new();
    private static readonly UTF8Encoding           UTF8    = new(false);
    /// <summary>
    /// Index of the current file in the rotation. It is printed with three digits in the file name
    /// and wraps to 0 at MaxLogRotationCount.
    /// </summary>
    private          static int                    LogPtr          = 0;
    /// <summary>
    /// These byte limits apply until LogOptions is assigned; the setter converts the megabyte
    /// settings by multiplying by 1,000,000.
    /// </summary>
    private          static long                   maxLogSizeBytes = 1_000_000;
    private          static long                   maxLogDirBytes  = 100_000_000;
    private static readonly LogOptionsViewModel    _vm      = new();

    public static string                 SessionID      { get; private set; } = Guid.NewGuid().ToString();
    private static LogOptionsRecord?     _logOpts       = null;
    public static string                 CurrentLogPath { get; private set; } = FilePaths.LogDir;
    /// <summary>
    /// Static initializers run in text order, so this runs after SessionID and LogPtr are set while
    /// _logOpts is still null, giving log_&lt;SessionID&gt;_000.txt in the default directory.
    /// </summary>
    public static string                 CurrentLogFile { get; private set; } = Path.Combine(FilePaths.LogDir, GetLogFileName());

    public static LogOptionsViewModel ViewModel => _vm;
    public static LogOptionsRecord LogOptions {
        get => _logOpts ?? throw new System.NullReferenceException("Activity Log LogOptions is null and we tried to get it! This should never happen.");
        set {
            // The rotation index restarts when there were no earlier options, when it lies beyond
            // the new rotation count, or when the directory, session, directory cap or custom-ID
            // setting changes. CustomID itself only counts when either record uses it.
            bool resetLogPtr = _logOpts == null
                || (
                    LogPtr > value.MaxLogRotationCount
                    || _logOpts.UseCustomPath != value.UseCustomPath
                    || _logOpts.UseCustomID != value.UseCustomID
                    || _logOpts.SessionID != value.SessionID
                    || _logOpts.MaxLogDirectorySize != value.MaxLogDirectorySize
                    || _logOpts.CustomLogPath != value.CustomLogPath
                    || ((_logOpts.UseCustomID || value.UseCustomID) && _logOpts.CustomID != value.CustomID)
                );

            // Built before the assignment so it carries the previous record, which is null on the
            // first assignment.
            LogOptionsChangedEventArgs e = new(_logOpts, value);

            _logOpts = value;
            CurrentLogPath = value.UseCustomPath
                ? value.CustomLogPath
                : FilePaths.LogDir;

            _vm.FromLogOptionsRecord(_logOpts);
            // For example, a MaxLogFileSize of 5 gives 5,000,000 bytes.
            maxLogSizeBytes = value.MaxLogFileSize * 1_000_000L;
            maxLogDirBytes  = value.MaxLogDirectorySize * 1_000_000L;


            if (resetLogPtr) {
                // Set to -1 so the increment in RotateLog lands on 0, and skipDelete keeps an
                // existing file of that name instead of truncating it.
                LogPtr = -1;
                RotateLog(true);
            }

            LogOptionsChangedEvent?.Invoke(null, e);
        }
    }


    /// <summary>
    /// With LogPtr 7 and no custom identifier, this yields log_&lt;SessionID&gt;_007.txt.
    /// </summary>
    private static string GetLogFileName() => (_logOpts?.UseCustomID ?? false)
        ? $"log_{_logOpts.CustomID}_{SessionID}_{LogPtr:D3}.txt"
        : $"log_{SessionID}_{LogPtr:D3}.txt";


    /// <summary>
    /// A default token never signals cancellation, so the consumer loop ends only when the queue
    /// has been completed and emptied.
    /// </summary>
    private static readonly CancellationToken                                                           ct                     = new();
    private static readonly Task                                                                        LogTask;
    private static readonly AsyncProducerConsumerQueue<(IEnumerable<string> message, LogLevel severity)> LogProducerConsumerQueue = new();
    static ActivityLog() {
        LogTask = Task.Run(async () => {
            while (await LogProducerConsumerQueue.OutputAvailableAsync(ct)) {
                var (message, severity) = LogProducerConsumerQueue.Dequeue();
                var task = LogMessageAsync(message, severity);
                // The try swallows the exception so the loop keeps running; the fault is then
                // found through the task status and reported.
                try { await task; } catch (System.Exception) { }
                if (task.Status == TaskStatus.Faulted) {
                    if (task.Exception is not null)
                        ErrorHandling.RaiseError(0, task.Exception.Message, task.Exception, false);
                    else
                        ErrorHandling.RaiseError(0, "<unknown error>", null, false);
                }
            }
        }, ct);

        // No options exist yet at this point, so only the default directory size cap can remove
        // files here.
        ClearOldLogFiles();
    }

    public static void ClearOldLogFiles() {
        FileInfo[] fi = new DirectoryInfo(CurrentLogPath).GetFiles("log*.txt", SearchOption.TopDirectoryOnly);
        // Age is in days. Without options the cutoff is DateTime.MinValue, so no file counts as
        // old enough to delete.
        DateTime timestampCutoff = _logOpts is not null ? DateTime.Now.AddDays(-LogOptions.MaxLogFileAge) : DateTime.MinValue;

        for (int i = 0; i < fi.Length; i++) {
            if (fi[i].LastWriteTime < timestampCutoff) {
                try {
                    File.Delete(fi[i].FullName);
                }
                catch (System.Exception e) {
                    ErrorHandling.RaiseError(1, e.Message, e, true);
                }
            }
        }

        // Even if log file didn't exceed MaxLogFileAge, could exceed MaxLogDirectorySize.
        // This is guaranteed to work because of the input constraints for
        // MaxLogDirectorySize && MaxLogRotationCount && MaxLogFileSize.
        fi = new DirectoryInfo(CurrentLogPath).GetFiles("log*.txt", SearchOption.TopDirectoryOnly);

        // Summed over the rescanned list, so files removed by the age pass no longer count.
        long size = fi.Sum(f => f.Length);
        if (size <= maxLogDirBytes)
            return;

        // Sorts by file length and then reverses, so the largest files go first. For example, with
        // a 10 MB cap and files of 6, 5 and 3 MB, only the 6 MB file is deleted, leaving 8 MB.
        Array.Sort(fi.Select(f => f.Length).ToArray(), fi);
        Array.Reverse(fi);
        for (int i = 0; i < fi.Length && size > maxLogDirBytes; i++) {
            try {
                File.Delete(fi[i].FullName);
                // Reached only when the delete succeeds; a failed delete is reported and the loop
                // moves on to the next file.
                size -= fi[i].Length;
            }
            catch (System.Exception e) {
                ErrorHandling.RaiseError(1, e.Message, e, true);
            }
        }
    }

    public static void DeleteLogsByPattern(string logPath, string searchPattern) {
        // Removes every match in the top level of logPath, reporting each failure and carrying on.
        FileInfo[] fi = new DirectoryInfo(logPath).GetFiles(searchPattern, SearchOption.TopDirectoryOnly);

        for (int i = 0; i < fi.Length; i++) {
            try {
                File.Delete(fi[i].FullName);
            }
            catch (System.Exception e) {
                ErrorHandling.RaiseError(1, e.Message, e, true);
            }
        }
    }

    public static async Task Shutdown() {
        // This call writes directly instead of queueing, so it can run beside the consumer; the
        // writer lock keeps the two appends apart.
        await LogMessageAsync("oh, Im die\nthank you.  Forev  er", LogLevel.Debug);
        LogProducerConsumerQueue.CompleteAdding();
        // Completing the queue lets the consumer drain what is already queued and leave its loop,
        // so this await returns after the last write.
        await LogTask;
    }

    public static void LogMessage(string message, LogLevel severity = LogLevel.Activity) {
        LogProducerConsumerQueue.Enqueue((Enumerable.Repeat(message, 1), severity));
    }
    /// <summary>
    /// The sequence is stored as given and enumerated later on the consumer task.
    /// </summary>
    public static void LogMessage(IEnumerable<string> messages, LogLevel severity = LogLevel.Activity) {
        LogProducerConsumerQueue.Enqueue((messages, severity));
    }

    private static async Task LogMessageAsync(string message, LogLevel severity = LogLevel.Activity) {
        LogMessage msg = new(message, DateTime.Now, severity);

        // Entries at Activity level or higher go to the status bar before the file write.
        if (severity >= LogLevel.Activity) {
            MainWindow.UpdateStatusBar(new LogMessageViewModel(msg), false);
        }

        using var releaser = await logLock.WriterLockAsync();
        // UTF8 is constructed without a byte order mark.
        await File.AppendAllTextAsync(CurrentLogFile, msg.GetLogFileString(), UTF8);

        FileInfo fi = new(CurrentLogFile);
        // The check comes after the append, so the final write can push a file past the limit
        // before rotation.
        if (fi.Length > maxLogSizeBytes) {
            RotateLog();
        }
    }

    private static async Task LogMessageAsync(IEnumerable<string> message, LogLevel severity = LogLevel.Activity) {
        DateTime dt = DateTime.Now;
        // Every message in the batch shares one timestamp.
        var messages = message.Select(x => new LogMessage(x, dt, severity));

        if (severity >= LogLevel.Activity) {
            MainWindow.UpdateStatusBar(messages.Select(x => new LogMessageViewModel(x)), false);
        }

        // The batch is joined so it is appended in a single write.
        string bigLogMessage = string.Join(string.Empty,
            messages
                .Select(
                    x =>
                    x.GetLogFileString()
                )
        );

        using var releaser = await logLock.WriterLockAsync();
        await File.AppendAllTextAsync(CurrentLogFile, bigLogMessage);

        FileInfo fi = new(CurrentLogFile);
        if (fi.Length > maxLogSizeBytes) {
            RotateLog();
        }
    }

    private static void RotateLog(bool skipDelete = false) {
        ClearOldLogFiles();
        LogPtr++;
        // For example, with a rotation count of 3 the index runs 0, 1, 2, 0.
        if (LogPtr >= LogOptions.MaxLogRotationCount)
            LogPtr = 0;

        CurrentLogFile = Path.Combine(CurrentLogPath, GetLogFileName());
        // On a normal rotation, File.Create truncates the reused file; with skipDelete, an
        // existing file is kept and appended to.
        if (!skipDelete || !File.Exists(CurrentLogFile)) {
            File.Create(CurrentLogFile).Close();
            File.SetLastWriteTimeUtc(CurrentLogFile, DateTime.UtcNow);
        }
    }

    /// <summary>
    /// "touches" the file.
    /// If the log file doesn't exist, this function will create it and set its last write time.
    /// If the log file does exist this function does nothing.
    /// </summary>
    public static void Touch() {
        if (!File.Exists(CurrentLogFile)) {
            File.Create(CurrentLogFile).Close();
            File.SetLastWriteTimeUtc(CurrentLogFile, DateTime.UtcNow);
        }
    }

    /// <summary>
    /// Validates settings input from the UI
    /// </summary>
    /// <param name="informationalOnly">
    /// Only returns validation errors and warnings without choosing to save the settings.
    /// </param>
    /// <returns>A list of validation errors and warnings</returns>
    public static List<string> ValidateInputSettings(string cid, string path,
                                                     int lfs, int lrc, int lds, int lfa,
                                                     bool useCid, bool showCid, bool usePath,
                                                     bool informationalOnly = false) {
        List<string> errors = new();

        if (useCid)
            foreach (var error in LogOptionsViewModel.ValidateCustomIdentifier(cid))
                errors.Add($"Log Options validation error: {error}");
        if (usePath)
            foreach (var error in LogOptionsViewModel.ValidateCustomLogPath(path))
                errors.Add($"Log Options validation error: {error}");

        // The size checks form an else-if chain, so only the first failure among them is reported.
        // For example, lfs 100 with lrc 10 needs an lds of at least 1000, so only 1000 passes.
        if (lrc < 2 || lrc > 10)
            errors.Add($"Log Options validation error: Maximum Log Rotation Count must be ≥ 2 and ≤ 10 (got {lrc}).");
        else if (lfs < 1 || lfs > 1000)
            errors.Add($"Log Options validation error: Maximum Log File Size must be ≥ 1 and ≤ 1000 (got {lfs}).");
        else if (lds < 1 || lds > 1000)
            errors.Add($"Log Options validation error: Maximum Log Directory Total Size must be ≥ 1 and ≤ 1000 (got {lds}).");
        else if (lds < lfs * lrc)
            errors.Add($"Log Options validation error: Maximum Log Directory Total Size must be ≥ Maximum Log File Size * Maximum Log Rotation Count (got {lds} < {lfs} * {lrc}).");

        if (lfa < 1 || lfa > 1000)
            errors.Add($"Log Options validation error: Maximum Log Directory File Age must be ≥ 1 and ≤ 1000 (got {lfa}).");

        // Both informationalOnly and any error return before the options are changed.
        if (errors.Count > 0 || informationalOnly)
            return errors;

        // Truncation is only a warning: the settings are still saved, and the returned list holds
        // just this warning.
        if (cid.Length > 40) {
            cid = cid[..40];
            errors.Add($"Log Options validation warning: truncated Custom Identifier to 40 characters");
        }

        // Assigning the property runs its setter, which applies the limits, may reset rotation and
        // raises LogOptionsChangedEvent.
        LogOptions = new(SessionID, cid, path, lfs, lrc, lds, lfa, useCid, showCid, usePath);
        return errors;
    }
}
