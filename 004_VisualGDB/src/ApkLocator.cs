using VisualGDB.Backend.Subsystems;

/// <summary>
/// What a project's build tells the Android launch about the APK it makes (the CMake build's
/// Android extension hands one out through EnvironmentService.GetAndroidProvider): where the APK
/// and its manifest are, and where the native libraries that the debugger loads symbols from lie.
/// </summary>
internal interface ApkLocator
{
	/// <summary>
	/// False for a library-only project, which cannot be launched and debugged by itself.
	/// </summary>
	bool IsApplication { get; }

	/// <summary>
	/// Whether the APK is a debug build (True picks the "*debug.apk" when several were built).
	/// </summary>
	TriState ReinstallMode { get; }

	/// <summary>
	/// The launch may attach to an APK whose manifest does not mark it debuggable.
	/// </summary>
	bool AllowNonDebuggable { get; }

	/// <summary>
	/// Directories with the unstripped native libraries, searched before the ones pulled from the
	/// device; null for none.
	/// </summary>
	string[] LibrarySearchPaths { get; }

	/// <summary>
	/// The directory that the APK files are built into, over the project's variables.
	/// </summary>
	string BinaryDirectory { get; }

	/// <summary>
	/// The AndroidManifest.xml of the APK, with the variables of the environment expanded.
	/// </summary>
	string GetManifestPath(BuildEnvironment environment);

	/// <summary>
	/// The directories that the native libraries of the project are built into, the first one
	/// preferred; null when there are none.
	/// </summary>
	string[] GetLibraryDirectories(PathSegments project);
}
