using INIParser;
using Pages;
using Pages.Logging;
using Xunit;

namespace Tests;

// settings.ini's [LOG] section read at start into ActivityLog.LogOptions. ActivityLog is static: its tests are in this class.
public class LogSettingsTests
{
	[Fact]
	public void DefaultsCarryTheSessionID()
	{
		List<string> errors = [];
		AppSettings.ReadLogSection(null, errors);

		Assert.Empty(errors);
		// With no settings file the session ID is the log's own, the custom ID is empty and the
		// rotation count is 2.
		Assert.Equal((ActivityLog.SessionID, "", 2), (ActivityLog.LogOptions.SessionID, ActivityLog.LogOptions.CustomID, ActivityLog.LogOptions.MaxLogRotationCount));
	}

	[Fact]
	public void RefusedValuesLeaveTheDefaults()
	{
		List<string> errors = [];
		AppSettings.ReadLogSection(new ConfigFileReader("[LOG]\nMAX_LOG_ROTATION_COUNT=1\nUSE_CUSTOM_ID=True\nCUSTOM_ID=bench\n"), errors);

		Assert.Contains(errors, e => e.Contains("Maximum Log Rotation Count"));
		// One refused value leaves the whole section at its defaults, so the custom ID, valid on
		// its own, is not used either.
		Assert.Equal((ActivityLog.SessionID, false, 2), (ActivityLog.LogOptions.SessionID, ActivityLog.LogOptions.UseCustomID, ActivityLog.LogOptions.MaxLogRotationCount));
	}

	// (a custom log path can't be read here: its check asks Windows for the folder's access rights)
	[Fact]
	public void CustomIDNamesTheFileWritten()
	{
		List<string> errors = [];
		AppSettings.ReadLogSection(new ConfigFileReader("[LOG]\nUSE_CUSTOM_ID=True\nCUSTOM_ID=bench\n"), errors);

		Assert.Empty(errors);
		Assert.Equal(Path.Combine(FilePaths.LogDir, $"log_bench_{ActivityLog.SessionID}_000.txt"), ActivityLog.CurrentLogFile);
		// Reading with no settings puts the defaults back, so the custom ID doesn't carry into the
		// other tests of this static log.
		AppSettings.ReadLogSection(null, errors);
	}
}
