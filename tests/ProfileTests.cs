using INIParser;
using Pages;
using Xunit;

namespace Tests;

// Device discovery: settings.ini's [PATHS] PROFILES, FilePaths walking the profiles folder for device.ini files and
// the DeviceInfo each one gives. FilePaths is static, so every test that walks a folder is in this class.
public class ProfileTests
{
	[Fact]
	public void SettingsPathFindsTheTestProfile()
	{
		// PROFILES may name the folder holding Profiles: the app adds "Profiles" to it
		var settings = new ConfigFileReader($"[PATHS]\nPROFILES={Path.GetDirectoryName(TestProfile.ProfilesDir)}\n");
		List<string> errors = [];
		AppSettings.ReadPathsSection(settings, errors);

		Assert.Empty(errors);
		Assert.Equal(TestProfile.ProfilesDir, FilePaths.ProfilesDir);
		var info = FilePaths.AllDevices[("TCLK100", new Version(1, 0, 0))];
		Assert.Equal(("TCLK100 test clock", "Test", "TCLK100 test clock (v1.0.0)"), (info.Label, info.Family, info.MenuLabel));
		Assert.Equal(TestProfile.DeviceDir, info.DeviceDirectory);
		Assert.Equal(TestProfile.PrimaryIni, info.PrimaryINI);
		Assert.Equal(Path.Combine(TestProfile.DeviceDir, "configs", "default.tp2"), info.DefaultStartupConfig);
		Assert.Equal(["Test"], info.MenuPath);
		Assert.False(info.UsesPy3);
		Assert.Equal([info], FilePaths.GetDeviceMenuTree().Children["Test"].Devices);
	}

	// [IOCONFIGS]: the interface the device connects to when loaded, and the I/O config marked DEFAULT with a
	// dictionary of keys for each of its COUNT sections [IOCONFIGS.<name>.<n>]
	[Fact]
	public void IoConfigOnSimulation()
	{
		var d = TestProfile.Load();
		d.ReadIOConfigsSections(false);
		Assert.Equal(("Simulation", "SPI"), (d.DefaultInterface, d.ActiveIOConfig));
		var spi = d.IOConfigs["SPI"];
		Assert.Equal((USBIO.IOProtocol.SPI, 0u, 0u), (spi.Protocol, spi.Bus, spi.BusAddress));
		// Configs [IOCONFIGS.SPI.0] and [IOCONFIGS.SPI.1], starting at registers 0 and 4.
		Assert.Equal(["0", "4"], spi.Configs.Select(c => c["ADDRESSES"]));
	}

	/// <summary>
	/// An unknown protocol, a second DEFAULT (named in the error), and COUNT=1 without the
	/// [IOCONFIGS.A.0] section.
	/// </summary>
	[Theory]
	[InlineData("[IOCONFIGS]\nDEFAULT_INTERFACE=Simulation\n[IOCONFIGS.A]\nPROTOCOL=SPIX\nBUS=0\nBUS_ADDRESS=0\nCOUNT=0", "[IOCONFIGS.A].PROTOCOL = SPIX; must be known IOProtocol value")]
	[InlineData("[IOCONFIGS]\nDEFAULT_INTERFACE=Simulation\n[IOCONFIGS.A]\nPROTOCOL=SPI\nBUS=0\nBUS_ADDRESS=0\nCOUNT=0\nDEFAULT=True\n[IOCONFIGS.B]\nPROTOCOL=I2C\nBUS=0\nBUS_ADDRESS=0x40\nCOUNT=0\nDEFAULT=True", "[IOCONFIGS.B].DEFAULT = true has been specified multiple times")]
	[InlineData("[IOCONFIGS]\nDEFAULT_INTERFACE=Simulation\n[IOCONFIGS.A]\nPROTOCOL=SPI\nBUS=0\nBUS_ADDRESS=0\nCOUNT=1", "[IOCONFIGS.A.0] not present")]
	public void BadIoConfigIsRefused(string ini, string error)
	{
		var d = TestProfile.Load(ini + "\n");
		Assert.Contains(error, Assert.Throws<TICSProException>(() => d.ReadIOConfigsSections(false)).Message);
	}

	// The primary INI: PRIMARY_INI (".ini" added when missing), else the older key basefile; when neither key is
	// there, or the file it names is missing, PrimaryINI is null and the device loads <NAME>.ini.
	[Theory]
	[InlineData("PRIMARY_INI=regs", "regs.ini")]
	[InlineData("PRIMARY_INI=regs.ini", "regs.ini")]
	[InlineData("basefile=regs", "regs.ini")]
	[InlineData("PRIMARY_INI=missing", null)]
	[InlineData("", null)]
	public void PrimaryIniFromMetadataOrFallback(string key, string primary)
	{
		// PrimaryINI is settled while the folder exists; Walk deletes it before these asserts, so
		// only the path strings are compared.
		var dir = Walk(("Family/DEV1", "DEV1", "2.1.0.7", key));
		// the revision of VERSION is dropped from the device's key
		var info = Assert.Single(FilePaths.AllDevices).Value;
		Assert.Equal(("DEV1", new Version(2, 1, 0)), info.Key);
		// LABEL and FAMILY default to NAME, the menu path to the top menu
		Assert.Equal(("DEV1", "DEV1", 0), (info.Label, info.Family, info.MenuPath.Length));
		var deviceDir = Path.Combine(dir, "Family", "DEV1");
		// "missing" names no file, so PrimaryINI is null; regs.ini is always written by Walk.
		Assert.Equal(primary == null ? null : Path.Combine(deviceDir, primary), info.PrimaryINI);
		Assert.Equal(Path.Combine(deviceDir, "DEV1.ini"), info.FallbackPrimaryINI);
	}

	// A folder with device.ini is one device: device.ini files below it are not devices of their own
	[Fact]
	public void FolderWithDeviceIniIsNotSearchedFurther()
	{
		// A/inner is under A, which has a device.ini, so INNER is not found; B has none itself, so
		// B/1.0.0 is searched and found.
		Walk(("A", "A", "1.0.0", ""), ("A/inner", "INNER", "1.0.0", ""), ("B/1.0.0", "B", "1.0.0", ""));
		// Sorted, so the order the walk finds the folders in doesn't matter.
		Assert.Equal(["A", "B"], FilePaths.AllDevices.Keys.Select(k => k.Name).Order());
	}

	// The newest version of a device is the one [DEVICE] DEVICE=<name> loads at start
	[Fact]
	public void DeviceSettingWithoutVersionTakesTheNewest()
	{
		// Versions compare by number, so 1.10.0 is newer than 1.9.0 though it sorts before it as a
		// string.
		Walk(("DEV2/1.2.0", "DEV2", "1.2.0", ""), ("DEV2/1.10.0", "DEV2", "1.10.0", ""), ("DEV2/1.9.0", "DEV2", "1.9.0", ""));
		List<string> errors = [];
		AppSettings.ReadDeviceSection(new ConfigFileReader("[DEVICE]\nDEVICE=DEV2\n"), errors);
		Assert.Empty(errors);
		Assert.Equal(new Version(1, 10, 0), AppSettings.StartupDevice.Version);

		AppSettings.ReadDeviceSection(new ConfigFileReader("[DEVICE]\nDEVICE=DEV2\nVERSION=1.3.0\n"), errors);
		// The slice from the first '[' drops the message's leading text; the list, still empty
		// after the first read, holds only this error.
		Assert.Equal(["[DEVICE].VERSION: \"1.3.0\" is not a valid version of device \"DEV2\"."], errors.Select(e => e[e.IndexOf('[')..]));
	}

	// A profiles folder that doesn't exist falls back to the default one, and that, missing here, to the app's own
	[Fact]
	public void MissingProfilesFolderFallsBackToTheDefaultThenTheAppFolder()
	{
		var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "Profiles");
		// Holds only on a machine without the default profiles folder, which the fallback would
		// otherwise take.
		Assert.False(Directory.Exists(FilePaths.DefaultProfilesDir));
		// Made here so the last fallback has a folder to take.
		var appProfiles = Directory.CreateDirectory(Path.Combine(FilePaths.AppDir, "Profiles")).FullName;
		var error = FilePaths.SetProfilesDirectory(missing);
		Assert.Equal(appProfiles, FilePaths.ProfilesDir);
		// The message names the folder asked for, not the one fallen back to.
		Assert.Equal($"Paths options validation error: directory \"{missing}\" does not exist. Falling back to default.", error);
	}

	// Walks a new profiles folder holding the given devices, each with its <NAME>.ini and a regs.ini; the folder is
	// deleted again, the DeviceInfos stay in AllDevices
	static string Walk(params (string Folder, string Name, string Version, string Key)[] devices)
	{
		var dir = Directory.CreateTempSubdirectory().FullName;
		foreach (var (folder, name, version, key) in devices)
		{
			var path = Path.Combine(dir, folder);
			Directory.CreateDirectory(path);
			File.WriteAllText(Path.Combine(path, "device.ini"),
				$"[METADATA]\nNAME={name}\nVERSION={version}\nMINIMUM_DEVICE_VERSION=1.0.0\nMINIMUM_BINARY_VERSION=1.0.0\n{key}\n");
			// <NAME>.ini for the fallback and regs.ini for PRIMARY_INI=regs must exist when the
			// folder is walked.
			File.WriteAllText(Path.Combine(path, name + ".ini"), "");
			File.WriteAllText(Path.Combine(path, "regs.ini"), "");
		}
		FilePaths.ProfilesDir = dir;
		FilePaths.RefreshDevicePaths();
		Directory.Delete(dir, true);
		return dir;
	}
}
