using System.Runtime.InteropServices;

namespace WindowsUtilities
{
    /// <summary>
    /// Opens a File Explorer window on the folder holding a file or folder, with that item selected.
    /// </summary>
    public static class ShowSelectedInExplorer
    {
        /// <summary>
        /// Opens the selected item's name for renaming.
        /// </summary>
        private const uint OFASI_EDIT = 0x0001;

        /// <summary>
        /// Shows <paramref name="path"/> selected in its parent folder; with <paramref name="edit"/> its name is opened for renaming.
        /// </summary>
        public static void FileOrFolder(string path, bool edit = false)
        {
            // A failing HRESULT throws here, before any PIDL exists, so there is nothing to free.
            Marshal.ThrowExceptionForHR(SHParseDisplayName(Path.GetFullPath(path), IntPtr.Zero, out IntPtr pidl, 0, out _));
            try
            {
                // A count of zero with the item's own PIDL opens its parent folder and selects the
                // item.
                Marshal.ThrowExceptionForHR(SHOpenFolderAndSelectItems(pidl, 0, null, edit ? OFASI_EDIT : 0));
            }
            finally
            {
                // The shell allocates the PIDL with the COM allocator; it is freed even when
                // opening fails.
                Marshal.FreeCoTaskMem(pidl);
            }
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHParseDisplayName(string name, IntPtr bindingContext, out IntPtr pidl, uint sfgaoIn, out uint sfgaoOut);

        [DllImport("shell32.dll")]
        private static extern int SHOpenFolderAndSelectItems(IntPtr pidlFolder, uint count, IntPtr[] items, uint flags);
    }
}
