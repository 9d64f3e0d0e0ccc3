// Stand-in for the Usb.Events library (not served by any package registry here), written from its one caller,
// Pages/src/pages/IOController.cs, with only the members it uses. It lists the USB devices the
// operating system shows (Windows: present device instance IDs under the USB enumerator from cfgmgr32; Linux:
// /sys/bus/usb/devices/*/idVendor, idProduct, serial) and polls once a second to raise added/removed events.
using System.Runtime.InteropServices;

namespace Usb.Events
{
    /// <summary>
    /// The constructor takes a first snapshot, copied into UsbDeviceList only when asked. Each poll
    /// compares a fresh list with that snapshot by record value equality, raising removals before
    /// additions, and then re-arms the one-shot timer, so polls never overlap and events come from
    /// a timer thread. With startImmediately false no timer is made, so no events are ever raised.
    /// </summary>
    public sealed record UsbDevice(string DeviceSystemPath, string VendorID, string ProductID, string SerialNumber);

    public interface IUsbEventWatcher
    {
        List<UsbDevice> UsbDeviceList { get; }
        event EventHandler<UsbDevice>? UsbDeviceAdded;
        event EventHandler<UsbDevice>? UsbDeviceRemoved;
    }

    public sealed class UsbEventWatcher : IUsbEventWatcher
    {
        private const int PollMilliseconds = 1000;
        private const string SysfsUsbDevices = "/sys/bus/usb/devices";
        private readonly Timer? _timer;
        private List<UsbDevice> _present;

        public List<UsbDevice> UsbDeviceList { get; } = [];
        public event EventHandler<UsbDevice>? UsbDeviceAdded;
        public event EventHandler<UsbDevice>? UsbDeviceRemoved;

        public UsbEventWatcher(bool startImmediately = true, bool addAlreadyPresentDevicesToList = false)
        {
            _present = ListDevices();
            if (addAlreadyPresentDevicesToList)
                UsbDeviceList.AddRange(_present);
            if (startImmediately)
                _timer = new Timer(_ => Poll(), null, PollMilliseconds, Timeout.Infinite);
        }

        private void Poll()
        {
            List<UsbDevice> now = ListDevices();
            foreach (UsbDevice removed in _present.Except(now))
            {
                UsbDeviceList.Remove(removed);
                UsbDeviceRemoved?.Invoke(this, removed);
            }
            foreach (UsbDevice added in now.Except(_present))
            {
                UsbDeviceList.Add(added);
                UsbDeviceAdded?.Invoke(this, added);
            }
            _present = now;
            _timer?.Change(PollMilliseconds, Timeout.Infinite);
        }

        private static List<UsbDevice> ListDevices()
        {
            if (OperatingSystem.IsWindows())
                return ListWindowsDevices();
            if (!Directory.Exists(SysfsUsbDevices))
                return [];
            return [.. Directory.GetDirectories(SysfsUsbDevices)
                .Where(dir => File.Exists(Path.Combine(dir, "idVendor")))
                .Select(dir => new UsbDevice(dir, ReadSysfs(dir, "idVendor").ToUpperInvariant(), ReadSysfs(dir, "idProduct").ToUpperInvariant(), ReadSysfs(dir, "serial")))];
        }

        private static string ReadSysfs(string dir, string name)
        {
            string path = Path.Combine(dir, name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }

        // Device instance IDs look like USB\VID_2047&PID_0301\<serial or instance>.
        private static List<UsbDevice> ListWindowsDevices()
        {
            const int CM_GETIDLIST_FILTER_ENUMERATOR = 0x1, CM_GETIDLIST_FILTER_PRESENT = 0x100, CR_SUCCESS = 0;
            const int flags = CM_GETIDLIST_FILTER_ENUMERATOR | CM_GETIDLIST_FILTER_PRESENT;
            if (CM_Get_Device_ID_List_Size(out int length, "USB", flags) != CR_SUCCESS)
                return [];
            char[] buffer = new char[length];
            if (CM_Get_Device_ID_List("USB", buffer, length, flags) != CR_SUCCESS)
                return [];
            List<UsbDevice> devices = [];
            foreach (string id in new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = id.Split('\\');
                string hardware = parts.Length > 1 ? parts[1].ToUpperInvariant() : "";
                devices.Add(new UsbDevice(id, IdAfter(hardware, "VID_"), IdAfter(hardware, "PID_"), parts.Length > 2 ? parts[2] : ""));
            }
            return devices;
        }

        private static string IdAfter(string hardware, string tag)
        {
            int i = hardware.IndexOf(tag, StringComparison.Ordinal);
            return i < 0 || i + tag.Length + 4 > hardware.Length ? "" : hardware.Substring(i + tag.Length, 4);
        }

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_ID_List_Size(out int length, string filter, int flags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_ID_List(string filter, char[] buffer, int length, int flags);
    }
}
