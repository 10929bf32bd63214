using System.IO;
using System.Linq;
using System.Xml;
using VisualGDB.Android;
using VisualGDB.Backend.Subsystems.Build;
using ZalmeZa.Building;
using ZalmeZa.Commands;

/// <summary>
/// The native part of an Android project's build: ndk-build run in the project's NDK project
/// directory (jni\Android.mk), for the modules the project builds, as a debug (NDK_DEBUG=1) or
/// release build for the settings' platform; and the manifest's debuggable flag kept in step
/// with the configuration. AndroidBuildSubsystem adds the Java part.
/// </summary>
internal abstract class NdkBuildSubsystemBase : BuildActionBase
{
	const string AndroidNamespace = "http://schemas.android.com/apk/res/android";

	readonly AndroidNDKSettingsBase _Settings;
	readonly NativeBuildSettings _NativeSettings;

	protected NdkBuildSubsystemBase(PathSegments project, AndroidNDKSettingsBase settings, NativeBuildSettings nativeSettings)
		: base(project)
	{
		_Settings = settings;
		_NativeSettings = nativeSettings;
	}

	/// <summary>
	/// The project context the build runs in.
	/// </summary>
	protected PathSegments Project => currentEnvironment;

	/// <summary>
	/// Runs ndk-build (its "clean" target when cleaning) for the given modules (APP_MODULES; all
	/// of Android.mk when none are given); false when it fails or cannot be found.
	/// </summary>
	protected bool BuildNativeCode(bool clean, bool isDebug, AndroidModule[] modules)
	{
		string ndkDirectory = _NativeSettings.NdkDirectory ?? AppHost.ActionRunner.Settings.Android.Tools.NDKPath;
		var action = new CommandLineAction
		{
			Command = Path.Combine(ndkDirectory ?? "", Platform2.IsPrimaryPlatform ? "ndk-build.cmd" : "ndk-build"),
			WorkingDirectory = _NativeSettings.ProjectDirectory ?? Project.ProjectDirectory,
		};

		if (clean)
			action.AppendArguments("clean");
		action.AppendArguments("NDK_DEBUG=" + (isDebug ? "1" : "0"));
		if (!string.IsNullOrEmpty(_Settings.AndroidPlatform))
			action.AppendArguments("APP_PLATFORM=" + _Settings.AndroidPlatform);
		var moduleNames = modules?.Select(m => m.Name).Where(n => !string.IsNullOrEmpty(n)).ToArray();
		if (moduleNames != null && moduleNames.Length > 0)
			action.AppendArguments("\"APP_MODULES=" + string.Join(" ", moduleNames) + "\"");
		if (!string.IsNullOrEmpty(_Settings.AdditionalBuildArguments))
			action.AppendArguments(Project.BuildEnv.ExpandVariables(_Settings.AdditionalBuildArguments));

		if (!File.Exists(action.Command))
		{
			Project.ReportLine("Cannot find " + action.Command + ". Please check the Android NDK location.", OutputLineType.Error);
			return false;
		}
		return Project.RunCommandAndWait(action, BuildMessages2.Normal, (VisualGDBExtensibility.CommandFlags)0, true);
	}

	/// <summary>
	/// Sets android:debuggable of the project's AndroidManifest.xml to whether this is a debug
	/// build, unless the settings leave the manifest alone; a manifest that says so already is not
	/// rewritten.
	/// </summary>
	protected void PrepareManifest(bool isDebug)
	{
		if (_Settings.DoNotEditAndroidManifest)
			return;

		string manifest = Path.Combine(_NativeSettings.ProjectDirectory ?? Project.ProjectDirectory, "AndroidManifest.xml");
		if (!File.Exists(manifest))
			return;

		var document = new XmlDocument();
		document.Load(manifest);
		var application = document.SelectSingleNode("/manifest/application") as XmlElement;
		if (application == null)
			return;

		string value = isDebug ? "true" : "false";
		if (application.GetAttribute("debuggable", AndroidNamespace) == value)
			return;

		application.SetAttribute("debuggable", AndroidNamespace, value);
		document.Save(manifest);
		Project.ReportLine("Set android:debuggable to " + value + " in " + manifest, OutputLineType.Info);
	}

	/// <summary>
	/// Where the native build of a project runs: the NDK it uses (null: the one of the program's
	/// Android settings) and the NDK project directory (the one holding jni\Android.mk and the
	/// manifest; null: the project directory).
	/// </summary>
	public class NativeBuildSettings
	{
		public string NdkDirectory;
		public string ProjectDirectory;
	}
}
