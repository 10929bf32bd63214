public static partial class AppHost
{
	static BspManager s_BspManager;
	static readonly object s_BspManagerLock = new object();

	/// <summary>
	/// The BSPs, frameworks, debug packages and toolchains installed on this machine. Loaded on first
	/// use (reading the registry and scanning the package folders), writing the files that MSBuild and
	/// CMake use to find them.
	/// </summary>
	internal static BspManager FrameworkCatalog
	{
		get
		{
			lock (s_BspManagerLock)
				return s_BspManager ?? (s_BspManager = new BspManager(true));
		}
	}

	internal static BspManager BspManager => FrameworkCatalog;

	/// <summary>
	/// Drops the loaded catalog, so that the next use scans the installed packages and toolchains
	/// again (after an install, an import or a rescan).
	/// </summary>
	internal static void Reset2()
	{
		lock (s_BspManagerLock)
			s_BspManager = null;
	}
}
