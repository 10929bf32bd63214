/// <summary>
/// The Android project subsystem that a project's build and launch get the APK and its native
/// libraries from (ProjectConfiguration.GetSubsystem; the launch session takes it as its ApkLocator).
/// </summary>
internal interface AndroidBuildContext
{
	/// <summary>
	/// The CMake project that builds the native code of the project; null when the NDK build of the
	/// project itself does.
	/// </summary>
	CMakeProjectModel GetAssociatedProject(ProjectConfiguration context);

	/// <summary>
	/// Where the project's native code is built (the NDK and the NDK project directory), with the
	/// environment's variables expanded.
	/// </summary>
	NdkBuildSubsystemBase.NativeBuildSettings GetNativeBuildSettings(BuildEnvironment environment);

	/// <summary>
	/// The NDK modules the build makes; null or empty for all modules of Android.mk.
	/// </summary>
	VisualGDB.Android.AndroidModule[] NativeTargets { get; }

	/// <summary>
	/// The frameworks the project references (their Java library projects are built with it);
	/// null for none.
	/// </summary>
	VisualGDB.Android.Frameworks.AndroidFramework[] Frameworks { get; }

	/// <summary>
	/// The executable of a stand-alone native application (one without Java code, started from a
	/// shell); null for an ordinary app.
	/// </summary>
	string FindStandaloneApplication(PathSegments project);

	/// <summary>
	/// The editor of the project's NDK makefiles (an NdkProjectEditor) for the project's context;
	/// the build and debug settings of the configuration being edited, or null for the saved ones.
	/// </summary>
	IBuildSettingsProvider CreateEditor(PathSegments project, BuildSettingsProvider buildSettings, TemplateOptions debugSettings);
}
