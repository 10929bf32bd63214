using System.IO;

/// <summary>
/// Runs the QMake steps of a QMake project's build (QMakeBuildSubsystemBase) and resolves the paths
/// of its makefiles: a configuration's makefile name is kept relative to the directory of the
/// project or of the main makefile.
/// </summary>
internal class QMakeCommandRunner
{
	/// <summary>
	/// A rooted path is kept as it is; a relative one is taken from baseDirectory.
	/// </summary>
	public static string ResolveRelativePath(string baseDirectory, string path)
	{
		if (Path.IsPathRooted(path))
			return path;
		return Path.GetFullPath(Path.Combine(baseDirectory, path));
	}
}
