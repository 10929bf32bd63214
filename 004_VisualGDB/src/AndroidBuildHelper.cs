using System;
using System.IO;
using System.Threading;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDBExtensibility;
using ZalmeZa.Commands;

/// <summary>
/// The Android side of a CMake project made from a Gradle project (the CMake build's Android
/// extension): Gradle builds the APK, running CMake on the native code itself, in the source
/// directory; the APK lands in the app's output directory for the build type, its manifest is the
/// app's, and the unstripped native libraries are the ones CMake built.
/// </summary>
internal class AndroidBuildHelper : ApkLocator
{
	readonly ProjectContext4 _Context;
	readonly CMakeBuildSubsystemSettings.AndroidSettings _Settings;

	public AndroidBuildHelper(ProjectContext4 context, CMakeBuildSubsystemSettings.AndroidSettings settings, ISubsystem backend)
	{
		_Context = context;
		_Settings = settings;
	}

	string AppSubdirectory => string.IsNullOrEmpty(_Settings.AppSubdirectory) ? "app" : _Settings.AppSubdirectory;

	/// <summary>
	/// The Gradle build type of the configuration: a configuration named like Debug builds the
	/// debug APK, any other the release one.
	/// </summary>
	string BuildName => ReinstallMode == TriState.True ? "debug" : "release";

	public bool IsApplication => true;

	public TriState ReinstallMode => (_Context.ProjectSettings.ConfigurationName ?? "").IndexOf("debug", StringComparison.InvariantCultureIgnoreCase) >= 0 ? TriState.True : TriState.False;

	/// <summary>
	/// Gradle marks a debug build debuggable without the manifest saying so.
	/// </summary>
	public bool AllowNonDebuggable => true;

	public string[] LibrarySearchPaths => (_Context as PathSegments) == null ? null : GetLibraryDirectories((PathSegments)_Context);

	public string BinaryDirectory => "$(SourceDir)/" + AppSubdirectory + "/" + (_Settings.OutputSubdirectory ?? "build/outputs/apk/$(GradleBuildName)").Replace('\\', '/');

	public string GetManifestPath(BuildEnvironment environment) => environment.ExpandVariables("$(SourceDir)/" + AppSubdirectory + "/src/main/AndroidManifest.xml");

	/// <summary>
	/// The CMake build directory of the configuration (EnvironmentService exports it before this
	/// helper's variables).
	/// </summary>
	public string[] GetLibraryDirectories(PathSegments project) => new[] { project.BuildEnv.ExpandVariables("$(CMakeConfigurationDir)") };

	public void ExportBuildProperties(BuildEnvironment env)
	{
		env.SetVariableValue("GradleAppSubdirectory", AppSubdirectory);
		env.SetVariableValue("GradleBuildName", BuildName);
		if (!string.IsNullOrEmpty(_Settings.AndroidPlatform))
			env.SetVariableValue("AndroidPlatform", _Settings.AndroidPlatform);
	}

	public IBuildSubsystemSupport CreateCommandBuilder(PathSegments project) => new GradleBuild(project, this);

	/// <summary>
	/// Builds the APK of the build type with the project's Gradle wrapper (assembleDebug or
	/// assembleRelease); cleaning runs its clean task.
	/// </summary>
	class GradleBuild : BuildActionBase, IBuildSubsystemSupport, IDisposable
	{
		readonly AndroidBuildHelper _Helper;

		public GradleBuild(PathSegments context, AndroidBuildHelper helper)
			: base(context)
		{
			_Helper = helper;
		}

		public bool Build(bool rebuild, EventWaitHandle cancelEvent)
		{
			string buildName = _Helper.BuildName;
			return (!rebuild || Clean(cancelEvent)) && RunGradle("assemble" + char.ToUpper(buildName[0]) + buildName.Substring(1));
		}

		public bool Clean(EventWaitHandle cancelEvent) => RunGradle("clean");

		bool RunGradle(string task)
		{
			string directory = currentEnvironment.BuildEnv.ExpandVariables("$(SourceDir)");
			string wrapper = currentEnvironment.IsUnixHost ? "gradlew" : "gradlew.bat";
			var action = new CommandLineAction { Command = currentEnvironment.IsUnixHost ? "./" + wrapper : Path.Combine(directory, wrapper), WorkingDirectory = directory };
			action.AppendArguments(task);
			return ProjectBuilder.RunTool(currentEnvironment, currentEnvironment.GetCommandRunner(action.RemoteHost, false), action);
		}

		/// <summary>
		/// Gradle reads the sources from CMakeLists.txt itself.
		/// </summary>
		public bool ShouldUpdateSources => false;

		public IMakeFileUpdater CreateMakeFileUpdater(string makefile) => null;

		public void Dispose()
		{
		}
	}
}
