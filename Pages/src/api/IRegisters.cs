using System.Numerics;

namespace API {
    /// <summary>
    /// Determines what behavior the application should take when it encounters an address mismatch (similar to the ask/yes/no options in individual page configuration export/import actions).
    /// Default to GUIPrompt.
    /// </summary>
    public enum UprevisionOptions {
        /// <summary>
        /// Listed first, so it has value 0, which default(UprevisionOptions) and unset fields take.
        /// </summary>
        GUIPrompt,
        Uprevision,
        SkipUprevisionAndLoad,
        RaiseError
    }
}

namespace Pages {
    public enum UprevisionReason {
        FromTP1,
        FromTP2Unversioned,
        FromTP2Outdated
    }
}
