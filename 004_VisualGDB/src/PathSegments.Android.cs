/// <summary>
/// What the Android launch needs of a project context.
/// </summary>
internal partial class PathSegments
{
	/// <summary>
	/// Where the project's APK, manifest and native libraries are: its Android project subsystem,
	/// or the Android extension of its CMake build (a CMake project made from a Gradle project);
	/// null for a project that builds no APK.
	/// </summary>
	public ApkLocator ApkLocator => GetSubsystem<ApkLocator>(false) ?? GetSubsystem<EnvironmentService>(false)?.GetAndroidProvider();
}
