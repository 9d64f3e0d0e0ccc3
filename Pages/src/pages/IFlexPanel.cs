/*
 * Declares exception reporting flags with power-of-two values, and ordered severity levels.
 */
namespace Pages {
    public enum ExceptionFlags {
        None = 0,
        ErrorLog = 1,
        StatusBar = 2,
        WarnPopup = 4,
        Crash = 8
    }

    public enum ExceptionSeverity {
        Unknown = -1,
        Info = 0,
        Warning = 1,
        Error = 2
    }
}
