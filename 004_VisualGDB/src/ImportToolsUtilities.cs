using System;
using System.IO;
using System.Linq;
using BSPEngine;
using VisualGDB.Backend.Subsystems.Project;
using static VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo;

/// <summary>
/// The profile of an embedded project that has no profile file and is read from its CMake data
/// instead (BspContext): from the BSP, startup and test framework targets of the CMake project
/// (ArmToolchainSettings), or, where the project names none, a profile for the CMake source
/// directory itself.
/// </summary>
internal static class ImportToolsUtilities
{
	/// <summary>
	/// The BSP of a CMake project whose device is not known (BspContext's placeholder profile).
	/// </summary>
	public const string UnknownCMakeBSPID = "com.dravidor.cmake.unknown";

	/// <summary>
	/// The profile of the targets: the BSP target gives the BSP and device (as it resolved when
	/// the project was loaded), the test framework target the test settings. The references are
	/// kept in the profile, so that EmbeddedProjectEditor.CommitEmbeddedProfile can write it back.
	/// </summary>
	public static ArmToolchainSettings CreateProjectProfile(CMakeTargetReference startupTargetReference, CMakeTargetReference bspReference, CMakeTargetReference testFWReference, ResolvedBSPParameters resolved = null)
	{
		if (!bspReference.IsValid)
			throw new Exception("The project references no BSP target");

		var profile = new ArmToolchainSettings
		{
			BSPReference = bspReference,
			TestFWReference = testFWReference,
			Stub = startupTargetReference,
			ResolvedParameters = resolved,
		};

		if (resolved != null)
		{
			profile.BspID = resolved.Reference.ID;
			profile.BspVersion = resolved.Reference.Version;
			profile.McuID = resolved.Device;
		}

		return profile;
	}

	/// <summary>
	/// A profile for a CMake project that references no BSP target: its sources stand in the
	/// main source directory (relative to the project directory), which must hold a CMakeLists.txt.
	/// </summary>
	public static EmbeddedProfile GenerateCMakeBasedEmbeddedProfile(string projectDir, string mainSourceDir)
	{
		string subdir = string.IsNullOrEmpty(mainSourceDir) ? "." : mainSourceDir;
		string listsFile = Path.Combine(Path.GetFullPath(Path.Combine(projectDir, subdir)), "CMakeLists.txt");
		if (!File.Exists(listsFile))
			throw new FileNotFoundException("No CMakeLists.txt in the main source directory", listsFile);

		return new EmbeddedProfile
		{
			BspID = UnknownCMakeBSPID,
			BSPSubdirectory = subdir,
			InPlaceMCU = new MCU { ID = "UNKNOWN" },
		};
	}

	/// <summary>
	/// The BSP version of a CMake-based profile (BspContext.UpdateBspVersion) goes into the
	/// parameters that its BSP target resolved to.
	/// </summary>
	public static void UpdateSolutionProfile(ArmToolchainSettings profile)
	{
		if (profile.ResolvedParameters == null)
			profile.ResolvedParameters = new ResolvedBSPParameters { Device = profile.McuID };

		profile.ResolvedParameters.Reference = new VisualGDB.Common_GUI.IDAndVersion(profile.BspID, profile.BspVersion);
	}

	/// <summary>
	/// The file that the profile's extra memories are saved to (EmbeddedProjectEditor.CommitEmbeddedProfile):
	/// the startup target's memory list file, relative to the CMakeLists.txt of the BSP target
	/// unless it is absolute.
	/// </summary>
	public static string GetMemoryListFile(ArmToolchainSettings settings)
	{
		string listsFile = settings.BSPReference.Location.RawFilePath;
		if (listsFile == null)
			return settings.MemoryListFile;
		return Path.Combine(Path.GetDirectoryName(listsFile), settings.MemoryListFile);
	}

	/// <summary>
	/// A property dictionary as the list property of a CMake target holds it (tests.fwref.configuration):
	/// one "KEY=VALUE" item an entry (PropertyDictionary.KeyValue.FromString reads them back).
	/// </summary>
	public static string[] ToListItems(PropertyDictionary dict)
	{
		return dict?.Entries?.Select(kv => kv.ToString()).ToArray() ?? new string[0];
	}

	/// <summary>
	/// Writes the BSP part of a profile into the properties of its BSP target
	/// (EmbeddedProjectEditor.CommitEmbeddedProfile), in one update: the BSP and its version, the
	/// device with its configuration, and the referenced frameworks with theirs (KEY=VALUE items,
	/// as ConfigureFrameworkProperties reads them back). A BSP that stands in a folder of the
	/// project goes to bsp.explicit_path, relative to the project directory with forward slashes,
	/// as CopyTargetUnderSourceControl writes it.
	/// </summary>
	public static void WriteBspProperties(PropertySet bspProperties, EmbeddedProfile profile, string projectDirectory, Func<string, CMakeDocument> getProjectFile)
	{
		using (bspProperties.BeginUpdate())
		{
			PropertyExtensions.SetString(bspProperties.FindProperty("bsp.id", true), profile.BspID);
			PropertyExtensions.SetString(bspProperties.FindProperty("bsp.version", true), profile.BspVersion);
			PropertyExtensions.SetString(bspProperties.FindProperty("bsp.mcu", true), profile.McuID);
			PropertyExtensions.SetList(bspProperties.FindProperty("bsp.configuration", true), ToListItems(profile.MCUProperties));
			PropertyExtensions.SetList(bspProperties.FindProperty("bsp.frameworks", true), profile.ReferencedFrameworks ?? new string[0]);
			PropertyExtensions.SetList(bspProperties.FindProperty("bsp.frameworks.configuration", true), ToListItems(profile.FrameworkProperties));

			if (!string.IsNullOrEmpty(profile.RelativeBSPPath))
			{
				string dir = Path.GetFullPath(Path.Combine(projectDirectory, profile.RelativeBSPPath));
				PropertyExtensions.SetString(bspProperties.FindProperty("bsp.explicit_path", true), NativePath.GetRelativePath2(projectDirectory, dir, false).Replace('\\', '/'));
			}
		}
	}

	/// <summary>
	/// The build framework's own CMake files are not edited (EmbeddedProjectEditor.CreateFileHandle):
	/// those of the program (its CMake folder, with the target definitions) and those of the
	/// installed BSPs, embedded framework packages and test frameworks.
	/// </summary>
	public static BuildStatement CheckBuildFrameworkFile(string path)
	{
		var directories = new[]
		{
			Path.Combine(AppHost.InstallDirectory, "CMake"),
			AppHost.FrameworkCatalog.SdkBaseDirectory,
			AppHost.FrameworkCatalog.Directories.EFPBase,
			AppHost.TestFrameworksDirectory,
		};

		string fullPath = NativePath.GetFullPathOrNull(path);
		return new BuildStatement { b = fullPath != null && directories.Any(d => d != null && new BrowseSettings(fullPath).IsWithin(new BrowseSettings(d))) };
	}
}
