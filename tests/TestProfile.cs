using System.Reflection;
using System.Runtime.CompilerServices;
using INIParser;
using Pages;

namespace Tests;

// The TCLK100 profile in data/Profiles, and a Device whose own section readers run on it as its constructor runs them.
// The constructor itself can't run here: IronPythonManager.Initialize loads the WPF assemblies. So the Device is made
// without it and given the members the readers use and its own IronPython scope. Its fields and variables can't be
// made here either: each holds a list of ControlMessage, whose Rect is a WPF type.
static class TestProfile
{
	public static readonly string ProfilesDir = Path.Combine(AppContext.BaseDirectory, "data", "Profiles");
	public static readonly string DeviceDir = Path.Combine(ProfilesDir, "TCLK100", "1.0.0");
	public static readonly string PrimaryIni = Path.Combine(DeviceDir, "TCLK100.ini");

	// text: the INI to read instead of the profile's primary INI
	public static Device Load(string text = null)
	{
		// No constructor runs, so no field initializer does either: every member the readers use
		// is set below.
		var d = (Device)RuntimeHelpers.GetUninitializedObject(typeof(Device));
		Set(d, "DeviceInfo", new DeviceInfo
		{
			Name = "TCLK100", Label = "TCLK100 test clock", Family = "Test", Version = new(1, 0, 0),
			MinimumCompatibleDeviceVersion = new(1, 0, 0), MinimumCompatibleBinaryVersion = new(1, 0, 0),
			DeviceDirectory = DeviceDir, PrimaryINI = PrimaryIni, DefaultStartupConfig = null, MenuPath = ["Test"], UsesPy3 = false
		});
		Set(d, "DataINI", new ConfigFileReader(text ?? PrimaryIni));
		Set(d, "OnFail", "Failed to load TCLK100 test clock: ");
		foreach (var name in new[] { "Fields", "Variables", "Aliases", "IOConfigs" })
		{
			var f = typeof(Device).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			f.SetValue(d, Activator.CreateInstance(f.FieldType));
		}
		lock (IronPythonManager.deviceScopes)
		{
			// One engine for all tests, made on first use; the scope dictionary is shared, so it
			// is locked.
			IronPythonManager.engine ??= IronPython.Hosting.Python.CreateEngine();
			IronPythonManager.deviceScopes[d] = IronPythonManager.engine.CreateScope();
		}
		return d;
	}

	// Runs one of Device's private readers (ReadNVMSection, ...)
	public static void Read(Device d, string reader)
	{
		try
		{
			// Every reader takes one bool; false is passed.
			typeof(Device).GetMethod(reader, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(d, [false]);
		}
		catch (TargetInvocationException e)
		{
			// Unwrapped so Assert.Throws<TICSProException>, which wants the exact type, sees the
			// reader's own exception.
			throw e.InnerException;
		}
	}

	// Puts the device's I/O config in IOController's routing table on the given interface, as Connect does
	public static void Route(Device d, IOControllerRoutingEntry entry, USBIO.ICommunicationInterface ci, string interfaceType)
	{
		// The entry is changed in place, so the device's IOConfigs entry carries the interface
		// too.
		entry.CI = ci;
		entry.InterfaceType = interfaceType;
		var table = (Dictionary<Device, IOControllerRoutingEntry>)typeof(IOController).GetField("connectionRoutingTable", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
		lock (table) table[d] = entry;
	}

	static void Set(Device d, string property, object value) => typeof(Device).GetProperty(property).SetValue(d, value);
}
