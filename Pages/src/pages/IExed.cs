/*
 * Declares IO direction: WRITE is 0, READ is 1.
 */
namespace Pages {
    public enum IO_DIRECTION { WRITE = 0, READ = 1 };
}
