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
}
