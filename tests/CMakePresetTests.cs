/*
 * Loads a presets file written to a temp folder named blinky. Checks how configure preset strings
 * are expanded and how a relative binary directory is resolved locally and on the target side.
 */
using System.IO;
using System.Linq;
using VisualGDB.CMakeClient;
using Xunit;

public class CMakePresetTests
{
	[Fact]
	public void PresetMacrosExpandToTheSourceFolderAndPresetNames()
	{
		string dir = Path.Combine(Path.GetTempPath(), "presets-" + Path.GetRandomFileName(), "blinky");
		Directory.CreateDirectory(dir);
		File.WriteAllText(Path.Combine(dir, CMakePresetCollection.MainPresetFileName),
			"{ \"version\": 3, \"configurePresets\": [ { \"name\": \"dbg\", \"binaryDir\": \"${sourceDir}/build/${presetName}\", \"displayName\": \"${sourceDirName} (${presetName})\" } ] }");

		var presets = new CMakePresetCollection(dir, dir, null);
		var preset = presets.GetPresetsOfKind(CMakePresetKind.configure).Single();

		// ${sourceDirName} is the last part of the source folder and ${presetName} is the preset's
		// name.
		Assert.Equal("blinky (dbg)", preset.LookupStringProperty("displayName", CMakePresetCollection.LoadedPreset.VarExpandMode.ExpandVars));
		// The local source path is joined with forward slashes as written, not with the platform
		// separator.
		Assert.Equal(dir + "/build/dbg", preset.LookupStringProperty("binaryDir", CMakePresetCollection.LoadedPreset.VarExpandMode.ExpandAndMakeAbsoluteLocalPath));
	}

	[Fact]
	public void ARelativeBinaryDirectoryOnTheTargetIsUnderTheTargetSourceFolder()
	{
		string dir = Path.Combine(Path.GetTempPath(), "presets-" + Path.GetRandomFileName(), "blinky");
		Directory.CreateDirectory(dir);
		File.WriteAllText(Path.Combine(dir, CMakePresetCollection.MainPresetFileName),
			"{ \"version\": 3, \"configurePresets\": [ { \"name\": \"dbg\", \"binaryDir\": \"build/dbg\" } ] }");

		var preset = new CMakePresetCollection(dir, "/home/user/blinky", null).GetPresetsOfKind(CMakePresetKind.configure).Single();

		// The second constructor argument is the target-side source folder. True resolves against
		// that folder, false against the local one.
		Assert.Equal("/home/user/blinky/build/dbg", preset.GetResolvedBinaryDirectory(true));
		Assert.Equal(dir + "/build/dbg", preset.GetResolvedBinaryDirectory(false));
	}
}
