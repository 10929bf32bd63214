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

	/// <summary>
	/// The debug launch asked to stop at the very start of the program (the IDE's Step Into to
	/// start debugging): an Android app then has to be started anew under the debugger.
	/// </summary>
	public bool StartsWithStepInto => this is DebugLaunchContext launch && (launch.LaunchOptions?.SpecialStartMode == ZalmeZa.Debugging.DebugSessionStartMode.StepInto || launch.LaunchOptions?.SpecialStartMode == ZalmeZa.Debugging.DebugSessionStartMode.StepIntoEntry);
}
