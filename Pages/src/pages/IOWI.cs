/*
 * Declares internal OWI modes, with Unknown as the zero default.
 */
namespace Pages {
    internal enum OWIMode {
        Unknown = 0,

        Start = 1,
        User = 2,
        IF = 3,
        SafeIF = 4,
        ATPG = 5,
    }
}
