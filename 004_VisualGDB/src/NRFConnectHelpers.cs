using System.IO;
using CMakeBuildSubsystemSettings = VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings;

/// <summary>
/// What the nRF Connect CMake project needs of its SDK: where the SDK version the project names
/// is, and the build directory made ready after a configure run.
/// </summary>
internal static class NRFConnectHelpers
{
	/// <summary>
	/// Zephyr writes syscall_list.h and its other generated headers here when the project is
	/// built; the configure run already names the directory as an include directory.
	/// </summary>
	const string GeneratedHeaderDirectory = @"zephyr\include\generated";

	/// <summary>
	/// The SDK of the project's NRFConnect settings: from nrfutil's SDK folder when the project is
	/// built with the toolchain that came with the SDK, else the west checkout of that version.
	/// Nothing is installed here; a missing SDK gives the default (invalid) location.
	/// </summary>
	public static SdkLocation GetSdkInfo(PathSegments context)
	{
		var settings = (context.Configuration.Build as CMakeBuildSubsystemSettings)?.ProjectModeSettings?.EffectiveExtension as CMakeBuildSubsystemSettings.NRFConnectSettings;
		return NrfConnectSdk.GetOrInstallSdk(settings?.SDKVersion, context.Toolchain?.Identity is ToolchainList.SdkToolchain);
	}

	/// <summary>
	/// Creates the generated-header directory of a configured build directory, so that the code
	/// model's include directories all exist before the first build and only the generated headers
	/// themselves are reported missing (the project's syscall_list.h tip offers the build). A
	/// preview without a build in this session has no directory and changes nothing.
	/// </summary>
	public static void FixupBuildDirectory(string buildDirectory, PathSegments context)
	{
		if (string.IsNullOrEmpty(buildDirectory) || !Directory.Exists(buildDirectory))
			return;

		Directory.CreateDirectory(Path.Combine(buildDirectory, GeneratedHeaderDirectory));
	}
}
