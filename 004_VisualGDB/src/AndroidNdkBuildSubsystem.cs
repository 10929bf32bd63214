using System;
using BSPEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDBProjectHelpers;

/// <summary>
/// The build subsystem of an Android project built with the NDK and Ant
/// (AndroidBuildSubsystemPlugin): AndroidBuildSubsystem builds and cleans it, from what the
/// project's Android subsystem (AndroidBuildContext) says of its native part and frameworks.
/// </summary>
internal class AndroidNdkBuildSubsystem : BuildSubsystemBase
{
	readonly AndroidBuildSubsystemSettings _Settings;
	readonly ISubsystem _ProjectSubsystem;

	public AndroidNdkBuildSubsystem(AndroidBuildSubsystemSettings settings, ISubsystem projectSubsystem)
	{
		_Settings = settings;
		_ProjectSubsystem = projectSubsystem;
	}

	/// <summary>
	/// ndk-build picks the toolchain of the NDK itself, so the settings name none.
	/// </summary>
	public ToolchainKey ToolchainKey => default(ToolchainKey);

	/// <summary>
	/// The APK is what is launched, and the launch finds it through the project's ApkLocator, so
	/// there is no single program file to give.
	/// </summary>
	public string GetBuildOutputPath(ISubsystem subsystem, BuildEnvironment environment, SourceDirMapping mapping, IDELevelProjectInfoForBuilding ideInfo) => null;

	public void ResolveDebugTarget(BuildEnvironment environment, SourceDirMapping mapping, IDELevelProjectInfoForBuilding ideInfo, ref string outputPath, out bool retry)
	{
		retry = false;
	}

	public bool SupportsBuild => true;

	/// <summary>
	/// Only a project whose subsystem is an Android one can be built this way.
	/// </summary>
	public IBuildSubsystemSupport CreateBuildSteps(PathSegments context)
	{
		var buildContext = _ProjectSubsystem as AndroidBuildContext ?? throw new Exception("The Android build subsystem requires an Android project");
		return new AndroidBuildSubsystem(context, _Settings, buildContext);
	}

	/// <summary>
	/// The settings are the project file's; no other source of them is consulted.
	/// </summary>
	public BuildSettingsProvider CreateRunner(PathSegments context, ITemplateProvider projectSubsystem, object settings) => null;

	/// <summary>
	/// ndk-build and Ant write their outputs (obj, libs, bin) under the project directory.
	/// </summary>
	public void RegisterBuildDirectories(BuildDirectoryRegistry registry)
	{
		registry.Add("$(ProjectDir)", false);
	}

	public void AddBuildSteps(BuildStepInfo steps, PathSegments project) { }

	/// <summary>
	/// No property page edits the Ant build's settings (AndroidPropertyPage is the Gradle-based
	/// CMake project's), so none is added.
	/// </summary>
	public void Process(PropertyPageList pages)
	{
	}

	public void Dispose()
	{
	}
}
