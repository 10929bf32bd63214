/*
 * Checks that an ArduinoProject, used through its PresetsService base, hands back the same
 * settings object and file path it was given, and that SaveIfAdjusted writes edited settings only
 * after OnPropertiesModified, and then not again.
 */
using System;
using System.IO;
using VisualGDB;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using Xunit;

public class PresetsServiceTests : IDisposable
{
	/// <summary>
	/// Each test instance gets its own folder under the temp path; Dispose deletes it and ignores
	/// any failure, such as the folder never having been made.
	/// </summary>
	readonly string _Dir = Path.Combine(Path.GetTempPath(), "presets-service-" + Guid.NewGuid().ToString("N"));

	public void Dispose()
	{
		try
		{
			Directory.Delete(_Dir, true);
		}
		catch
		{
		}
	}

	/// <summary>
	/// The smart terminal and the launch commands change an Arduino project's settings in place:
	/// SaveIfAdjusted writes them only after the project was told of the change, and only once.
	/// </summary>
	[Fact]
	public void SettingsChangedInPlaceAreWrittenOnlyAfterTheProjectWasToldOfTheChange()
	{
		Directory.CreateDirectory(_Dir);
		var settings = new VisualGDBProjectSettings2
		{
			Project = new ArduinoProjectSubsystemSettings { ProjectModeSettings = new ArduinoProjectModeSettings { MainSketchFile = "Blink.ino" } },
			Build = new ArduinoBuildSubsystemSettings(),
		};
		settings.SavedFileName = Path.Combine(_Dir, "Blink.vgdbproj");
		PresetsService presets = new ArduinoProject(new ExternalProjectImages(), settings);
		Assert.Same(settings, presets.GetSettings());
		Assert.Equal(settings.SavedFileName, presets.GetFilePath());

		((ArduinoBuildSubsystemSettings)presets.GetSettings().Build).ExtraCompilerFlags = new[] { "-Os" };
		presets.SaveIfAdjusted();
		Assert.False(File.Exists(settings.SavedFileName) && File.ReadAllText(settings.SavedFileName).Contains("-Os"));

		presets.OnPropertiesModified();
		presets.SaveIfAdjusted();
		Assert.Contains("-Os", File.ReadAllText(settings.SavedFileName));

		// Deleting the saved file shows that a second SaveIfAdjusted, with no new
		// OnPropertiesModified, writes nothing.
		File.Delete(settings.SavedFileName);
		presets.SaveIfAdjusted();
		Assert.False(File.Exists(settings.SavedFileName));
	}
}
