using System.Runtime.InteropServices;

namespace WindowsUtilities
{
    /// <summary>
    /// Finds a top-level window by its title (such as a prompt a native DLL shows) and brings it to the foreground.
    /// </summary>
    public static class WindowFocusHelper
    {
        /// <summary>
        /// Handle of the top-level window titled <paramref name="title"/>, or zero when no such window is open.
        /// </summary>
        public static nint GetDllWindowHandle(string title) => FindWindow(null, title);

        /// <summary>
        /// Windows may refuse to change the foreground window; the result is discarded, so a
        /// refusal goes unnoticed.
        /// </summary>
        public static void FocusWindow(nint handle) => SetForegroundWindow(handle);

        /// <summary>
        /// A null class name matches any window class; only the title must match exactly.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowW")]
        private static extern nint FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(nint handle);
    }
}
