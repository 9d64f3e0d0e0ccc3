namespace WindowsUtilities
{
    /// <summary>
    /// Severity of an error met while working with the log folder; callers cast it to the ErrorHandling code it is raised under.
    /// </summary>
    public enum ErrorSeverity
    {
        /// <summary>"Error validating log directory permissions": logged only.</summary>
        Information = 0002,
        /// <summary>"Error accessing log directory": shown to the user.</summary>
        Error = 0003
    }
}
