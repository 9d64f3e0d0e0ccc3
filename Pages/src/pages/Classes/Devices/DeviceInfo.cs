using System.Runtime.CompilerServices;

namespace Pages
{
    /// <summary>
    /// Converts a flat registry of available device profiles into a tree data structure (chache) using the menu path
    /// supplied by user in each profile's control INI. This cache data structured is used to populate the
    /// GUI Menubar items.
    /// This is rebuilt each time a profile is scanned from the device directory during TICS Pro initialization and
    /// whenever a new profile is added /deleted from the folder. 
    /// This structure is heavily linked to the main DeviceRegistry, althought it does not make use of its lookup map.
    /// Instead this class directly store references to the DeviceInfo instances being managed by the registry
    /// so that it does not create unnecessary copies of objects.
    /// </summary>
    internal class MenuCategoryTreeNode
    {
        /// <summary>
        /// Keys are compared with the default case-sensitive ordinal comparer, so "Clocks" and
        /// "clocks" become separate menus.
        /// </summary>
        internal readonly Dictionary<string, MenuCategoryTreeNode> Children = [];
        internal readonly List<DeviceInfo> Devices = [];

        /// <summary>
        /// Recursive method to add <see cref="DeviceInfo"/> objects to this tree structure.
        /// Recursion ends when index is equal to length of this device's Menu path array.
        /// If a new node (menu tab) needs to be created, it will be managed by the immediate parent node.
        /// The device is added to the <see cref="Devices"/> list of the node at the end of its menu path.
        /// </summary>
        /// <param name="info">The DeviceInfo object that needs to be added to this tree structure.</param>
        /// <param name="index">The current menu level index being processed.</param>
        internal void Add(DeviceInfo info, int index = 0)
        {
            // Recursion End condition. When this is met, all tabs/menus have been set.
            if (index == info.MenuPath.Length)
            {
                // A device with an empty MenuPath lands on the node Add was first called on.
                // Adding the same device twice lists it twice.
                Devices.Add(info);
                return;
            }

            // The menu path is essentially a reference to the next child (a string or "key") that maybe present in the "Children" dictionary.
            // If the Children dictionary does not contain the desired node (key), we add it at the end of the dictionary.
            // For example, if the Children does not contain the node.
            string path = info.MenuPath[index];
            if (!Children.TryGetValue(path, out var child))
            {
                child = new MenuCategoryTreeNode();
                Children.Add(path, child);
            }

            //This device is considered for the next Child (at the next menu level) below the current path node.
            child.Add(info, index + 1);
        }
    }

    public class DeviceInfo : IComparer<DeviceInfo>, IComparable
    {
        public required string Name
        {
            get;
            init;
        }

        public required string Label
        {
            get;
            init;
        }

        public required string Family
        {
            get;
            init;
        }

        public required Version Version
        {
            get;
            init;
        }

        public required Version MinimumCompatibleDeviceVersion
        {
            get;
            init;
        }

        public required Version MinimumCompatibleBinaryVersion
        {
            get;
            init;
        }

        public required string DeviceDirectory
        {
            get;
            init;
        }

        public string ConfigsDirectory
        {
            get => Path.Combine(DeviceDirectory, "configs");
        }

        public required string PrimaryINI 
        { 
            get; 
            init; 
        }

        public string FallbackPrimaryINI
        {
            get => Path.Combine(DeviceDirectory, Name + ".ini");
        }

        public required string DefaultStartupConfig
        {
            get;
            init;
        }

        public required string[] MenuPath
        {
            get;
            init;
        }

        public string MenuLabel
        {
            get => $"{Label} (v{Version})";
        }

        public required bool UsesPy3
        {
            get;
            init;
        }

        /// <summary>
        /// The name and version pair identifies one profile, so several versions of the same device
        /// can coexist.
        /// </summary>
        public (string, Version) Key
        {
            get => (Name, Version);
        }

        public int Compare(DeviceInfo? x, DeviceInfo? y)
        {
            // A null DeviceInfo sorts before any non-null one.
            if (x == null && y == null)
            {
                return 0;
            }
            if (x == null)
            {
                return -1;
            }
            if (y == null)
            {
                return 1;
            }
            // Names sort ascending using the culture-sensitive string.Compare; the version only
            // breaks ties.
            if (x.Name != y.Name)
            {
                return string.Compare(x.Name, y.Name);
            }
            // Within the same name the comparison is reversed, so newer versions sort first: 2.0
            // comes before 1.5.
            return y.Version.CompareTo(x.Version);
        }

        /// <summary>
        /// Any object that is not a DeviceInfo becomes null here, so this instance compares greater
        /// than it (returns 1).
        /// </summary>
        public int CompareTo(object? obj) => Compare(this, obj as DeviceInfo);

        public string TCBPath
        {
            get => Path.Combine(FilePaths.TcbDir, $"{Name}_{Version}.tcb");
        }

        //Essentially iterates through all TCBs looking for one that works with this profile.
        public string? GetLatestCompatibleTCB()
        {
            // An exact name and version match is preferred over any scan.
            string exactPath = TCBPath;
            if (File.Exists(exactPath))
            {
                return exactPath;
            }
            else
            {
                Version foundTcb = new("0.0.0");
                int fileRootLength = Name.Length + 1;
                foreach (string filePath in Directory.EnumerateFiles(FilePaths.TcbDir, Name + "_*.tcb"))
                {
                    //Exclude the name and underscore prefix and the file extension; get the version number text
                    string fileName = Path.GetFileName(filePath);
                    int versionStart = fileRootLength;
                    // Subtracting 4 drops ".tcb". For Name "ABC" and file "ABC_1.2.3.tcb": length
                    // 13, start 4, length 13 - 4 - 4 = 5, giving "1.2.3".
                    int versionLength = fileName.Length - 4 - versionStart;
                    // Only TCBs no newer than this profile qualify; the highest such version wins.
                    // Files whose middle text does not parse as a Version are skipped.
                    if (Version.TryParse(fileName.Substring(versionStart, versionLength), out var version)
                        && version <= Version && version > foundTcb)
                    {
                        foundTcb = version;
                    }
                }
                // The path is rebuilt from the parsed version's text, so the file is found only if
                // its name matches that text. With no match, this looks for version 0.0.0.
                exactPath = Path.Combine(FilePaths.TcbDir, $"{Name}_{foundTcb}.tcb");
                if (File.Exists(exactPath))
                {
                    return exactPath;
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
