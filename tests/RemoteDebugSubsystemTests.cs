/*
 * Saves RemoteDebugSubsystemPreferences with an RTOS plugin setting through a project's
 * Preferences. It then rereads them through a new settings object for the same file and checks
 * that both the type and the value survive.
 */
using System.IO;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Debugging;
using Xunit;

public class RemoteDebugSubsystemTests
{
	[Fact]
	public void RemoteProjectKeepsItsUserPreferencesOfTheRemotePluginsType()
	{
		string dir = Path.Combine(Path.GetTempPath(), "rds-" + Path.GetRandomFileName());
		Directory.CreateDirectory(dir);
		try
		{
			string file = Path.Combine(dir, "app-Debug.vgdbsettings");
			var settings = new VisualGDBProjectSettings2(file) { Debug = new RemoteDebugSubsystemSettings() };
			// GetValue(true) is expected to produce a preferences object of the type matching the
			// remote debug settings.
			var prefs = Assert.IsType<RemoteDebugSubsystemPreferences>(settings.Preferences.GetValue(true));
			prefs.RTOSThreadPluginSettings = new PropertyDictionary { Entries = new[] { new PropertyDictionary.KeyValue { Key = "os", Value = "freertos" } } };
			settings.Preferences.Save();

			var reread = new VisualGDBProjectSettings2(file) { Debug = new RemoteDebugSubsystemSettings() };
			var loaded = Assert.IsType<RemoteDebugSubsystemPreferences>(reread.Preferences.Debug);
			Assert.Equal("freertos", loaded.RTOSThreadPluginSettings.Entries[0].Value);
		}
		finally
		{
			Directory.Delete(dir, true);
		}
	}
}
