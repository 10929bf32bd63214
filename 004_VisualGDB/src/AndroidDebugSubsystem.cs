using System;
using VisualGDB.Backend.Subsystems.Debugging;

/// <summary>
/// The debug subsystem of an Android project (made by AndroidDebugSubsystemFactory for the
/// project's Android debug settings): it adds the Android debug settings page after the pages that
/// every GDB-based subsystem shares, and starts the debug session of the project's APK (or of its
/// stand-alone executable) as an AndroidLaunchSession.
/// </summary>
class AndroidDebugSubsystem : DebugSubsystemBase, INodeProcessor, IDisposable
{
	readonly AndroidDebugSubsystemSettings _Settings;

	public AndroidDebugSubsystem(ProjectContext4 context, AndroidDebugSubsystemSettings settings, ISubsystem projectSubsystem, BuildSubsystemBase buildSubsystem)
	{
		_Settings = settings;
	}

	/// <summary>
	/// The launch session of the project: its APK comes from the project's ApkLocator, the
	/// executable of a stand-alone native application from its Android subsystem; an external
	/// (vs-android) project is launched from its project file.
	/// </summary>
	public IDebugCustomizationService StartDebugSession(DebugLaunchContext context, VisualGDB.GDBSessionLaunchOptions launchOptions)
	{
		var apkLocator = context.ApkLocator ?? throw new Exception("Cannot debug " + context.ProjectDirectory + ": the project builds no Android package");
		string standaloneExecutable = (apkLocator as AndroidBuildContext)?.FindStandaloneApplication(context);
		var target = new LaunchTarget { ProjectPath = launchOptions?.ExternalAndroidProjectFile ?? context.ProjectDirectory };
		return new AndroidLaunchSession(context, _Settings, launchOptions, target, apkLocator, standaloneExecutable, 0);
	}

	public void Process(PropertyPageList pages)
	{
		PropertyPageGuard.AddDebugPages(pages);
		pages.Add(new AndroidDebugPropertyPage.PropertyPageFactory());
	}

	/// <summary>
	/// Applies what the Android debug page left pending (AndroidDebugSubsystemPendingChanges) once the
	/// project's settings are saved.
	/// </summary>
	public TemplateOptions CreateDebugInfoProvider(ProjectConfiguration configuration, ITemplateProvider templateProvider, BuildSettingsProvider buildSettings, object controlData)
	{
		return new PendingChangesApplier();
	}

	/// <summary>
	/// A switch to the gdbserver launcher started by the app adds the launcher's source to the main
	/// library of an Android CMake project (AndroidNdkProject.AddGdbServerLauncher).
	/// </summary>
	class PendingChangesApplier : TemplateOptions
	{
		public object CreateState() => new AndroidDebugSubsystemPendingChanges();

		public void ApplyState(BuildManager manager, object state)
		{
			if (SettingsCaster.Cast<AndroidDebugSubsystemPendingChanges>(state)?.GdbLauncherAddPending == true)
				(manager.Target?.GetExposedObject() as AndroidNdkProject)?.AddGdbServerLauncher(manager);
		}

		public void Dispose()
		{
		}
	}

	public void Dispose()
	{
	}
}
