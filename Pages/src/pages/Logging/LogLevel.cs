/*
 * Ranks severities from Trace 0 to Critical 6 for comparisons.
 */
namespace Pages.Logging;

public enum LogLevel {
    Trace = 0,
    Debug = 1,
    Activity = 2,
    Information = 3,
    Warning = 4,
    Error = 5,
    Critical = 6,
}
