/*
 * Collects the files that back one page from a device folder: an INI file, a background PNG and a
 * Python script, all named after the page. Everything is resolved in the constructor, and the
 * instance is immutable afterwards. The INI is parsed into one ControlDefinition per section. The
 * PNG is loaded with its pixel size, which entry definitions use as their default height and
 * width.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using INIParser;

namespace Pages
{
    public class ContentHostFileData
    {
        public string INIFilePath { get; init; }
        public string PNGFilePath { get; init; }
        public string PythonFilePath { get; init; }
        public bool INIFileExists { get; init; }
        public bool PNGFileExists { get; init; }
        public bool PythonFileExists { get; init; }
        public ConfigFileReader INI { get; init; }
        public BitmapImage BackgroundImage { get; init; }
        public Size BackgroundImageSize { get; init; }
        public ControlDefinition[] Controls { get; init; }

        public ContentHostFileData(string fileName, string devicePath)
        {
            INIFilePath = Path.Combine(devicePath, fileName + ".ini");
            INIFileExists = File.Exists(INIFilePath);
            INI = INIFileExists ? new ConfigFileReader(INIFilePath, true) : null;
            // A missing INI gives a null reader, which yields an empty control array rather than
            // null.
            Controls = ReadControlDefinitions(INI);
            string pngFile = Path.Combine(devicePath, fileName + ".png");
            string pngDisplayFile = Path.Combine(devicePath, fileName + "_display.png");
            // A plain "<name>.png" takes precedence over "<name>_display.png".
            if (File.Exists(pngFile))
            {
                PNGFileExists = true;
                PNGFilePath = pngFile;
                (BackgroundImage, BackgroundImageSize) = ReadPNGFile(pngFile);
            }
            else if (File.Exists(pngDisplayFile))
            {
                PNGFileExists = true;
                PNGFilePath = pngDisplayFile;
                (BackgroundImage, BackgroundImageSize) = ReadPNGFile(pngDisplayFile);
            }
            else
            {
                PNGFileExists = false;
                // When neither image exists, the path still points at the plain PNG name and the
                // size is Size.Empty; callers check PNGFileExists before using the size.
                PNGFilePath = pngFile;
                BackgroundImage = null;
                BackgroundImageSize = Size.Empty;
            }
            PythonFilePath = Path.Combine(devicePath, fileName + ".py");
            PythonFileExists = File.Exists(PythonFilePath);
        }

        /// <summary>
        /// OnLoad decodes the whole file during EndInit, so the file is not kept open, and Freeze
        /// makes the bitmap read-only and usable from other threads; the returned size is in
        /// pixels, not device-independent units.
        /// </summary>
        private static (BitmapImage BackgroundImage, Size BackgroundImageSize) ReadPNGFile(string pngFileName)
        {
            BitmapImage backgroundImage = new();
            backgroundImage.BeginInit();
            backgroundImage.UriSource = new Uri(pngFileName);
            backgroundImage.CacheOption = BitmapCacheOption.OnLoad;
            backgroundImage.EndInit();
            backgroundImage.Freeze();
            Size backgroundImageSize = new(backgroundImage.PixelWidth, backgroundImage.PixelHeight);
            return (backgroundImage, backgroundImageSize);
        }

        private static ControlDefinition[] ReadControlDefinitions(ConfigFileReader ini)
        {
            if (ini == null)
            {
                return Array.Empty<ControlDefinition>();
            }

            // The controls come out in section order, one per section.
            System.Collections.Generic.List<Section> sections = ini.GetSections();
            ControlDefinition[] controls = new ControlDefinition[sections.Count];
            for (int i = 0; i < sections.Count; i++)
            {
                Section sect = sections[i];
                string section = sect.SectionName;
                // The variable is the text before the first dot; for example section "pump.valve"
                // gives "pump".
                string variable = section.Split('.')[0];
                // A TYPE key marks the older style and is read in place of UI_CONTROL; either way
                // a missing value defaults to Button.
                bool usesOldStyleTypeKey = sect.HasKey("TYPE");
                ControlType type = usesOldStyleTypeKey
                    ? sect.GetEnum("TYPE", false, ControlType.Button)
                    : sect.GetEnum("UI_CONTROL", false, ControlType.Button);
                double x = sect.GetFloatingPoint<double>("X", false, 0.0);
                double y = sect.GetFloatingPoint<double>("Y", false, 0.0);
                double w = sect.GetFloatingPoint<double>("W", false, 0.0);
                double h = sect.GetFloatingPoint<double>("H", false, 0.0);
                bool hidden = sect.GetBoolean("HIDDEN", true, false);
                bool hasLabel = sect.TryGetString("LABEL", out string label, "");
                string key = sect.GetString("KEY", true, "");
                // Controls without TAB get int.MaxValue, so they sort after every numbered one.
                int tabIndex = sect.GetInteger<int>("TAB", true, int.MaxValue);
                // Without a LABEL key, the control is labelled with its variable name.
                controls[i] = new ControlDefinition(ini.FileName, section, variable, type, x, y, w, h, hidden,
                    key, hasLabel ? label : variable, tabIndex, usesOldStyleTypeKey);
            }
            return controls;
        }
    }
}
