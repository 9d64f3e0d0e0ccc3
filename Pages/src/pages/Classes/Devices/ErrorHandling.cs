/*
 * Maps numeric error codes to a description and a severity, writes each raised error to the Trace
 * output, and then acts by severity. Warnings only go to the activity log. Non-critical errors ask
 * the user whether to continue or exit. Critical errors show a message and then end the
 * application. Initialize attaches the file listener, so entries raised before it runs reach only
 * the Trace listeners already registered. Message boxes are owned by the active window when one
 * can be found on the UI thread; otherwise they show ownerless on the default desktop.
 */
using Pages.Logging;
using System.Diagnostics;
using System.Windows;

namespace Pages
{
    /*
     * The system for managing error codes and the messages they correspond to. Example usage:
     *  ErrorHandling.RaiseError(2000, source); - Prints to ErrorLog.txt and shows the error to the user.
     *  ErrorHandling.RaiseError(1000, path); - Prints to ErrorLog.txt and shows the error to the user. Displays additional text on the error message.
     */

    public static class ErrorHandling
    {
        //For WPF, since we don't know what the active window/dialog is, we'll have to ask it.
        //Off the UI thread the windows can't be asked: the message then shows without an owner.
        private static Window? GetActiveWindow() => Application.Current.Dispatcher.CheckAccess() ? Application.Current.Windows.OfType<Window>().SingleOrDefault(w => w.IsActive) : null;
        /// <summary>
        /// Set by Initialize only when a log file name could be chosen; the same path is handed to
        /// the trace listener.
        /// </summary>
        private static string errorLogFilePath;

        public static void Initialize()
        {
            // Finding the folder and attaching the listener share one try, so a failure in either
            // gives the same popup.
            try
            {
                // Reuses the newest existing ErrorLog file in the application folder, or names
                // ErrorLog00.txt when none exists.
                errorLogFilePath = GetLatestLogFile(FilePaths.AppDir);
                Trace.Listeners.Add(new TextWriterTraceListener(errorLogFilePath));
            }
            catch (Exception ex)
            {
                // No log is available at this point, so the failure can only be reported to the
                // user directly.
                Window? window = GetActiveWindow();
                if (window == null)
                {
                    MessageBox.Show(
                        "Error while creating ErrorLog.txt file @" + FilePaths.AppDir + "\r\n\r\n" + "Possible Reasons: " + ex.Message,
                            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show(
                        window,
                        "Error while creating ErrorLog.txt file @" + FilePaths.AppDir + "\r\n\r\n" + "Possible Reasons: " + ex.Message,
                            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // Set outside the try, so it takes effect even if no file listener was added; every
            // Trace write is flushed at once, which keeps entries written just before
            // App.ApplicationExit.
            Trace.AutoFlush = true;
        }

        /// <summary>
        /// Error list managed by a dictionary.
        /// To add further error codes and error messages just
        /// us the follwing line and Add it in the dictionary 
        /// @"Error Code", new ErrorInfo(<Error Code>, "Error Description", Error Type)
        /// </summary>
        private static readonly Dictionary<int, ErrorInfo> ErrorDict = new Dictionary<int, ErrorInfo>()
        {
            { 0000, new ErrorInfo(0000, "Error in log facility", ErrorType.Error_Critical) },
            { 0001, new ErrorInfo(0001, "Error deleting old log file", ErrorType.Warning) },
            { 0002, new ErrorInfo(0002, "Error validating log directory permissions", ErrorType.Warning) },
            { 0003, new ErrorInfo(0003, "Error accessing log directory", ErrorType.Error_NonCritical) },
            { 0004, new ErrorInfo(0004, "Error reading settings INI", ErrorType.Warning) },
            //==========================================
            { 01000, new ErrorInfo(01000, "Error in accessing Device INI file", ErrorType.Error_NonCritical) },
            { 01001, new ErrorInfo(01001, "Error in accessing dependent file", ErrorType.Error_NonCritical) },
            { 01002, new ErrorInfo(01002, "Error in populating menu items", ErrorType.Error_NonCritical) },
            { 01003, new ErrorInfo(01003, "Error in parsing INI file", ErrorType.Warning) },
            //==========================================
            { 01999, new ErrorInfo(01999, "Error executing function in script", ErrorType.Warning) },
            //==========================================
            { 02000, new ErrorInfo(02000, "Error in initializing GUI", ErrorType.Error_Critical) },
            { 02001, new ErrorInfo(02001, "Error in loading device", ErrorType.Error_NonCritical) },
            { 02002, new ErrorInfo(02002, "Error in importing hex register values", ErrorType.Error_NonCritical) },
            { 02003, new ErrorInfo(02003, "Error in exporting hex register values", ErrorType.Error_NonCritical) },
            { 02004, new ErrorInfo(02004, "Error loading profile", ErrorType.Error_NonCritical) },
            { 02005, new ErrorInfo(02005, "Error loading configuration", ErrorType.Warning) },
            { 02006, new ErrorInfo(02006, "Error saving configuration", ErrorType.Warning) },
            { 02007, new ErrorInfo(02007, "Error loading default configuration", ErrorType.Warning) },
            { 02008, new ErrorInfo(02008, "Error writing all registers", ErrorType.Error_NonCritical) },
            { 02009, new ErrorInfo(02009, "Error importing user device", ErrorType.Error_NonCritical) },
            { 02010, new ErrorInfo(02010, "Error deleting user device(s)", ErrorType.Error_NonCritical) },
            { 02011, new ErrorInfo(02011, "Error rescanning profile directory", ErrorType.Error_NonCritical) },
            //==========================================
            { 03000, new ErrorInfo(03000, "Error parsing value", ErrorType.Warning) },
            //==========================================
            { 04000, new ErrorInfo(04000, "Error in GPIO Write", ErrorType.Warning) },
            { 04001, new ErrorInfo(04001, "Invaild hardware configuration", ErrorType.Error_NonCritical) },
            { 04002, new ErrorInfo(04002, "Unhandled exception", ErrorType.Error_NonCritical) },
            { 04003, new ErrorInfo(04003, "Interface already open", ErrorType.Warning) },
            { 04004, new ErrorInfo(04004, "Interface not recognized", ErrorType.Warning) },
            { 04005, new ErrorInfo(04005, "Interface not connected", ErrorType.Warning) },
            { 04006, new ErrorInfo(04006, "Failed to open interface", ErrorType.Error_NonCritical) },
            { 04007, new ErrorInfo(04007, "Interface is not open", ErrorType.Warning) },
            { 04008, new ErrorInfo(04008, "Interface-specific error", ErrorType.Warning) },
            { 04009, new ErrorInfo(04009, "Active I/O config mapping error", ErrorType.Error_NonCritical) },
            { 04010, new ErrorInfo(04010, "I/O operation timed out", ErrorType.Warning) },
            { 04011, new ErrorInfo(04011, "I/O operation cancelled", ErrorType.Warning) },
            { 04012, new ErrorInfo(04012, "RPC error in I/O server", ErrorType.Error_NonCritical) },
            { 04013, new ErrorInfo(04013, "Unhandled I/O client exception", ErrorType.Error_NonCritical) },
            //==========================================
            { 05000, new ErrorInfo(05000, "Error in accessing register", ErrorType.Warning) },
            { 05001, new ErrorInfo(05001, "Register not found", ErrorType.Warning) },
            //==========================================
            { 06000, new ErrorInfo(06000, "Toolbar Button Unassigned", ErrorType.Warning) },
            //==========================================
            { 07000, new ErrorInfo(07000, "Error in IronPython hook function", ErrorType.Warning) },
            { 07001, new ErrorInfo(07001, "Error in IronPython toolbar function", ErrorType.Warning) },
            { 07002, new ErrorInfo(07002, "Error restarting IronPython scope", ErrorType.Error_NonCritical) },
            //==========================================
            { 08000, new ErrorInfo(08000, "Error executing API function", ErrorType.Warning) },
            { 08001, new ErrorInfo(08001, "Error initializing API server", ErrorType.Warning) },
            //==========================================
            { 09000, new ErrorInfo(09000, "Error in table action", ErrorType.Warning) },
            //==========================================
            { 09001, new ErrorInfo(09001, "Failed to install embedded python", ErrorType.Error_NonCritical) },
        };

        /// <summary>
        /// Source is appended on its own line under the description. For example, RaiseError(2001,
        /// "x") gives "Error in loading device\r\nx" and a Yes/No popup. skipPopup only changes the
        /// two error severities.
        /// </summary>
        public static void RaiseError(int ErrorCode, string Source, Exception? e = null, bool skipPopup = false)
        {
            if (!ErrorDict.TryGetValue(ErrorCode, out ErrorInfo? errorInfo))
            {
                // An unregistered code becomes a placeholder with an empty description and
                // critical severity, so the message is just a line break plus Source, and the
                // application exits.
                errorInfo = new ErrorInfo(-1, "", ErrorType.Error_Critical);
            }
            // The same text goes to the trace log, the activity log and any popup.
            string errorMessage = errorInfo.ErrorDescription + "\r\n" + Source;
            if (e != null)
            {
                // The entry holds a timestamp, the message and the outer exception's stack trace;
                // the outer exception's Message is not among the arguments.
                Trace.TraceWarning("{0}\r\n{1}\r\n{2}", DateTime.Now, errorMessage, e.StackTrace);
                // Walks the InnerException chain down to the innermost exception, writing each
                // one's message and stack trace.
                for (Exception? innerException = e.InnerException; innerException != null; innerException = innerException.InnerException)
                {
                    Trace.WriteLine($"\r\nInner Exception: {innerException.Message}\r\n{innerException.StackTrace}");
                }
            }
            else
            {
                Trace.TraceWarning("{0}\r\n{1}", DateTime.Now, errorMessage);
            }
            // This separator closes every entry, whichever branch ran above.
            Trace.WriteLine("----------------------------------");

            switch (errorInfo.ErrorType)
            {
                case ErrorType.Warning:
                    ActivityLog.LogMessage(errorMessage, LogLevel.Warning);
                    // Warnings never open a popup, whatever skipPopup says.
                    return;
                case ErrorType.Error_NonCritical:
                    if (!skipPopup)
                    {
                        // The popup always blocks until the user answers.
                        MessageBoxResult response;
                        Window? window = GetActiveWindow();
                        if (window == null)
                        {
                            // No owner window was found, so DefaultDesktopOnly is used instead of
                            // a parent; Yes is the default button.
                            response = MessageBox.Show(errorMessage + "\r\nPress Yes to Continue. Press No to exit.", 
                                "Error", MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.Yes, MessageBoxOptions.DefaultDesktopOnly);
                        }
                        else
                        {
                            // With an owner, the popup stays in front of that window.
                            response = MessageBox.Show(window, errorMessage + "\r\nPress Yes to Continue. Press No to exit.",
                                "Error", MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.Yes, MessageBoxOptions.None);
                        }
                        // Yes lets the caller carry on, and the error is only recorded at Error
                        // level.
                        if (response == MessageBoxResult.Yes)
                        {
                            ActivityLog.LogMessage("Unable to proceed with requested operation due to error (see below).\r\n" + errorMessage, LogLevel.Error);
                        }
                        else
                        {
                            // Choosing No ends the whole application, not just the current
                            // operation.
                            App.ApplicationExit();
                        }
                    }
                    else
                    {
                        // Without a popup, the outcome is the same as answering Yes.
                        ActivityLog.LogMessage("Unable to proceed with requested operation due to error (see below).\r\n" + errorMessage, LogLevel.Error);
                    }
                    
                    // Returning here keeps non-critical errors away from the exit below.
                    return;
                case ErrorType.Error_Critical:
                    // Logged before the popup, so the entry is recorded even while the popup waits
                    // for the user.
                    ActivityLog.LogMessage(errorMessage, LogLevel.Critical);
                    if (!skipPopup)
                    {
                        // The popup is informational only: it has a single OK button and the
                        // choice does not change the outcome.
                        Window? window = GetActiveWindow();
                        if (window == null)
                        {
                            MessageBox.Show(errorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        }
                        else
                        {
                            MessageBox.Show(window, errorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.None);
                        }
                    }
                    // Critical errors always exit, including when skipPopup suppresses the
                    // message.
                    App.ApplicationExit();
                    break;
                // Any other ErrorType value gets trace output only.
                default:
                    break;
            }
        }

        /// <summary>
        /// Goes inside the log folder and picks the file with the latest or highest log number.
        /// </summary>
        /// <param name="folderPath">folder path of the log directory.</param>
        /// <returns>returns the complete file path name + the highest log file to write to.</returns>
        private static string GetLatestLogFile(string folderPath)
        {
            // Matches every ErrorLog*.txt in the folder, in the order Directory.GetFiles returns
            // them.
            string[] existingLogs = Directory.GetFiles(folderPath, "ErrorLog*.txt");

            // Empty log list, make first log file.
            if (existingLogs.Length == 0)
            {
                // Names the first log when the folder holds none; the listener writes to this
                // path.
                return Path.Combine(folderPath, "ErrorLog00.txt");
            }

            // Get the last element. If there is just one file, it will return that file.
            // Otherwise, if there are more than one files, it will pick the last log file.
            return existingLogs[existingLogs.Length - 1];
        }
    }

    /// <summary>
    /// ErrorCode repeats the dictionary key it is stored under; a record gives value equality and a
    /// readable ToString.
    /// </summary>
    public sealed record ErrorInfo(int ErrorCode, string ErrorDescription, ErrorType ErrorType);
}
