/*
 * Groups one or more devices into a named profile whose version and minimum version come from the
 * first device. The devices are kept both as an ordered list and in a dictionary keyed by device
 * name. The profile writes a commented text header for register exports and a METADATA section for
 * a config writer, each listing the devices in list order. Disposing the profile disposes each
 * device and empties both collections, and only the first call does this.
 */
using System.Text;
using INIParser;

namespace Pages
{
    public class Profile : IDisposable
    {
        private bool _disposed;

        public string Name { get; private set; }

        public Version Version { get; private set; }

        public int DeviceCount { get; init; }

        public List<Device> Devices { get; private set; } = new List<Device>();

        public readonly Dictionary<string, Device> DevicesDictionary = new Dictionary<string, Device>();

        public Version? MinVersion { get; internal set; }

        public Profile(string name, params Device[] devices)
        {
            Name = name;
            // Fixed at construction, so the export header reports the original count even though
            // the METADATA section reads the current Devices.Count.
            DeviceCount = devices.Length;
            foreach (Device device in devices)
            {
                Devices.Add(device);
                // Dictionary.Add throws on a duplicate name, so two devices with the same Name
                // make construction fail.
                DevicesDictionary.Add(device.Name, device);
            }
            // The empty key makes the first device the default lookup; an empty devices array
            // throws here, as does a device already named "".
            DevicesDictionary.Add("", devices[0]);

            Version = devices[0].Version;
            MinVersion = devices[0].MinVersion;
        }

        public StringBuilder GenerateRegisterExportHeader()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("# tp2");
            sb.AppendLine($"# Timestamp: {DateTime.Now}");
            sb.AppendLine($"# TICS Pro+ Version: {About.AssemblyVersion}, {About.AssemblyBuildDate}");
            sb.AppendLine($"# Profile: {Name}");
            sb.AppendLine($"# Profile Version: {Version}");
            sb.AppendLine($"# Devices in Profile: {DeviceCount}");

            int i = 0;

            foreach (Device device in Devices)
            {
                // The post-increment numbers the first device 0, so three devices print as Device
                // 0, 1 and 2.
                sb.AppendLine($"# Device {i++}:");
                sb.AppendLine($"# - Name: {device.Name}");
                sb.AppendLine($"# - Family: {device.DeviceInfo.Family}");
                sb.AppendLine($"# - Version: {device.Version}");
            }
            sb.AppendLine();

            return sb;
        }

        public void SaveMetadataSectionToConfig(ConfigFileWriter config)
        {
            config.AddSection("METADATA");
            config.AddKey("METADATA", "TIMESTAMP", $"{DateTime.Now}");
            config.AddKey("METADATA", "TP_VERSION", $"{About.AssemblyVersion}, {About.AssemblyBuildDate}");
            config.AddKey("METADATA", "PROFILE", Name);
            config.AddKey("METADATA", "VERSION", Version.ToString());
            config.AddKey("METADATA", "DEVICE_COUNT", Devices.Count.ToString());
            for (int i = 0; i < Devices.Count; i++)
            {
                // The index suffix keeps each device's keys distinct within the single METADATA
                // section.
                string deviceIndex = INIUtilities.GetStrIndex(i);
                Device device = Devices[i];
                config.AddKey("METADATA", "DEVICE_NAME" + deviceIndex, device.Name);
                config.AddKey("METADATA", "DEVICE_FAMILY" + deviceIndex, device.DeviceInfo.Family);
                config.AddKey("METADATA", "DEVICE_VERSION" + deviceIndex, device.Version.ToString());
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // This guard makes a repeated Dispose a no-op, so devices are never disposed twice.
            if (_disposed)
                return;

            if (disposing)
            {
                Name = null;
                DevicesDictionary.Clear();
                foreach (Device d in Devices)
                    d.Dispose();
                Devices.Clear();
            }

            _disposed = true;
        }
    }
}
