/*
 * Builds one display entry (a page-tree node, a flex panel or a device root) either from an INI
 * section's indexed keys or, for nodes with no section, from explicit arguments. The section
 * constructor reads FILE, NAME, LABEL, DESCRIPTION, H, W, COLOR and, for page-tree nodes, LOCKED
 * and PARENT, each suffixed with the same key index. It looks up the matching file data in a
 * shared dictionary to get default sizes. It records which keys were actually present, so GetError
 * can say whether a value was given or only implied. IsExpanded, IsSelected and IsUndocked raise
 * PropertyChanged for bindings, and undocking is refused for locked entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace Pages
{
    public class ContentHostDefinition : INotifyPropertyChanged
    {
        #region Constructors

        /// <summary>
        /// Every key read here carries the KeyIndex suffix, so one section can define several
        /// entries side by side.
        /// </summary>
        public ContentHostDefinition(string deviceName, INIParser.Section section, int index, ContentHostType type,
            System.Collections.Generic.Dictionary<string, ContentHostFileData> files)
        {
            DeviceName = deviceName;
            SectionName = section.SectionName;
            if (type == ContentHostType.PageTree)
            {
                // Indentation grows by 10 per dotted level; for example "DEV.Pages.Main" splits
                // into 3 parts, giving a left margin of 30, and empty parts from doubled dots are
                // not counted.
                Indent = new Thickness(10 * SectionName.Split('.', StringSplitOptions.RemoveEmptyEntries).Length, 0, 0, 0);
            }
            KeyIndex = INIParser.INIUtilities.GetStrIndex(index);

            // When FILE is absent, fileName falls back to "" and FileData stays null; when it is
            // present, the dictionary indexer throws KeyNotFoundException if no file data was
            // loaded under that name.
            IsFileKeyDefined = section.TryGetString("FILE" + KeyIndex, out string fileName, "");
            FileName = fileName;
            FileData = IsFileKeyDefined ? files[fileName] : null;
            // NAME falls back to FileName, so an entry given only FILE takes its name from the
            // file.
            IsNameKeyDefined = section.TryGetString("NAME" + KeyIndex, out string name, FileName);
            if (!IsFileKeyDefined && !IsNameKeyDefined)
            {
                throw new TICSProException($"[{SectionName}].FILE{KeyIndex} and .NAME{KeyIndex} are undefined. At least one of these keys must be defined.", ExceptionSeverity.Unknown);
            }
            Name = name;
            // The ID is the section path plus the name with its first segment swapped for the
            // device name; for example section "X.Pages", name "Main" and device "DEV" give
            // "DEV.Pages.Main".
            string[] uniqueIDParts = (section.SectionName + "." + (IsNameKeyDefined ? Name : FileName)).Split('.');
            uniqueIDParts[0] = DeviceName; // For some reason, the first section name is often not the device name
            UniqueID = string.Join(".", uniqueIDParts);
            Label = section.GetString("LABEL" + KeyIndex, true, Name);
            Description = section.GetString("DESCRIPTION" + KeyIndex, true, "No description provided.");
            // A null FileData or a missing background image yields the 256 by 256 default;
            // otherwise the image's pixel size is the default.
            Size size = FileData?.PNGFileExists ?? false
                ? FileData.BackgroundImageSize
                : new Size(256, 256);
            double h = default;
            // The presence flags are kept so GetHeightError and GetWidthError can tell given
            // values from implied ones.
            IsHeightKeyPresent = section.TryGetFloatingPoint("H" + KeyIndex, out h, size.Height);
            double w = default;
            IsWidthKeyPresent = section.TryGetFloatingPoint("W" + KeyIndex, out w, size.Width);
            H = h;
            W = w;
            byte[] color = default;
            IsColorKeyPresent = section.TryGetIntegerArray("COLOR" + KeyIndex, out color);
            // COLOR is read as A, R, G, B in that order, and any other element count is rejected;
            // without the key the background is white.
            if (IsColorKeyPresent && color.Length != 4)
            {
                throw new TICSProException($"[{SectionName}].COLOR{KeyIndex}={color}; must be a 4-byte ARGB array.", ExceptionSeverity.Unknown);
            }
            BackgroundColor = IsColorKeyPresent ? Color.FromArgb(color[0], color[1], color[2], color[3]) : Colors.White;
            ContentHostType = type;
            // Only page-tree entries read LOCKED and PARENT from the file; flex panels are always
            // locked, other types are unlocked, and none of them are parents.
            if (type == ContentHostType.PageTree)
            {
                IsLocked = section.GetBoolean("LOCKED" + KeyIndex, true, false);
                IsParent = section.GetBoolean("PARENT" + KeyIndex, true, false);
            }
            else
            {
                IsLocked = type == ContentHostType.FlexPanel;
                IsParent = false;
            }
        }

        /// <summary>
        /// Creates entries that have no INI section: a device root has no indent, uses the bare
        /// device name as its ID and is a parent, while others indent by 10 and use "device.name".
        /// Both kinds are locked, take the fixed H and W, and receive their children here.
        /// </summary>
        public ContentHostDefinition(string deviceName, string name, string label,
            string desc, ContentHostDefinition[] children, ContentHostType chType = ContentHostType.PageTree)
        {
            bool isDeviceRoot = chType == ContentHostType.DeviceRoot;
            DeviceName = deviceName;
            SectionName = "";
            Indent = new Thickness(isDeviceRoot ? 0 : 10, 0, 0, 0); // Left = isDeviceRoot ? 0 : 10
            KeyIndex = "";
            IsFileKeyDefined = false;
            FileName = "";
            FileData = null;
            IsNameKeyDefined = false;
            Name = name;
            UniqueID = isDeviceRoot ? deviceName : deviceName + "." + name;
            Label = label;
            Description = desc;
            H = 820;
            W = 1065;
            IsColorKeyPresent = false;
            BackgroundColor = Colors.White;

            this.ContentHostType = chType;
            IsLocked = true;
            IsParent = isDeviceRoot;
            Children = children;
        }
        #endregion

        #region Keys
        /// <summary>
        /// These fields serve only the error-message helpers below, to quote the section and key
        /// exactly as written.
        /// </summary>
        private readonly string SectionName, KeyIndex;
        private readonly bool IsNameKeyDefined, IsFileKeyDefined;
        private readonly bool IsHeightKeyPresent, IsWidthKeyPresent, IsColorKeyPresent;
        #endregion

        /// <summary>
        /// Entries built from a section start with no children unless code in the assembly assigns
        /// them later.
        /// </summary>
        public ContentHostDefinition[] Children { get; internal set; } = [];

        /// <summary>
        /// Nodes start expanded.
        /// </summary>
        private bool _expanded = true;
        private bool _selected;
        private bool _undocked;

        #region Properties
        // Main identifiers
        public string DeviceName { get; private set; }
        public string Name { get; init; }
        public string FileName { get; private set; } // If the found name and defined name are different, the defined name must be used for file lookup
        public string UniqueID { get; private set; }

        // Visual display
        public ContentHostFileData FileData { get; init; }
        public string Label { get; init; }
        public ContentHostType ContentHostType { get; init; }
        public double H { get; init; }
        public double W { get; init; }
        public Color BackgroundColor { get; init; }
        public string Description { get; init; }

        public bool IsLocked { get; init; }
        public bool IsParent { get; init; }
        #endregion

        #region Error handling
        /// <summary>
        /// When NAME was absent, the name came from FILE, so the message quotes the FILE key and
        /// marks the name as implied.
        /// </summary>
        private string GetNameError()
        {
            string prefix = "[" + SectionName + "]";
            string defVal = IsNameKeyDefined ? "NAME" + KeyIndex + "=" + Name
                : $"FILE{KeyIndex}={Name} (implied name, NAME{KeyIndex} key is not defined)";
            return prefix + "." + defVal;
        }

        /// <summary>
        /// There are three cases: the H key was given, the height was taken from the background
        /// image, or neither exists and H holds the 256 default.
        /// </summary>
        private string GetHeightError()
        {
            if (IsHeightKeyPresent)
            {
                return $"[{SectionName}].H{KeyIndex}={H}";
            }
            return FileData?.PNGFileExists ?? false
                ? $"[{SectionName}].H{KeyIndex}={H} (implied height from background image)"
                : $"[{SectionName}].H{KeyIndex} is undefined (no background image exists to set a default)";
        }

        private string GetWidthError()
        {
            if (IsWidthKeyPresent)
            {
                return $"[{SectionName}].W{KeyIndex}={W}";
            }
            return FileData?.PNGFileExists ?? false
                ? $"[{SectionName}].W{KeyIndex}={W} (implied width from background image)"
                : $"[{SectionName}].W{KeyIndex} is undefined (no background image exists to set a default)";
        }

        /// <summary>
        /// NAME, H and W get detailed messages; any other key, such as "LABEL", gives only its
        /// location, as in "[section].LABEL" plus the index.
        /// </summary>
        public string GetError(string key)
        {
            return key switch
            {
                "NAME" => GetNameError(),
                "H" => GetHeightError(),
                "W" => GetWidthError(),
                _ => $"[{SectionName}].{key}{KeyIndex}",
            };
        }
        #endregion

        #region INotifyPropertyChanged
        public Thickness Indent { get; private set; }

        /// <summary>
        /// The setters below raise PropertyChanged only when the value actually changes.
        /// </summary>
        public bool IsExpanded
        {
            get { return _expanded; }
            set
            {
                if (value != _expanded)
                {
                    _expanded = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
                }
            }
        }

        public bool IsSelected
        {
            get { return _selected; }
            set
            {
                if (value != _selected)
                {
                    _selected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }

        /// <summary>
        /// Locked entries silently ignore writes, so they stay docked.
        /// </summary>
        public bool IsUndocked
        {
            get { return _undocked; }
            set
            {
                if (!IsLocked && value != _undocked)
                {
                    _undocked = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUndocked)));
                }
            }
        }

        /// <summary>
        /// HelpText is computed on each read and raises no change notification of its own.
        /// </summary>
        public string HelpText => $"Page: {Label}\r\nAutomation Name: {UniqueID}\r\n\r\n{Description}";

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}
