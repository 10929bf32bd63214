using System.IO;

namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// The coverage directories of one project, as its build system reports them.
	/// </summary>
	public class CodeCoverageInfo
	{
		public CoverageDirectorySet Directories;
		/// <summary>
		/// True when the build-time directory is a path on this machine rather than on the build
		/// machine.
		/// </summary>
		public bool BuildTimeDirectoryIsLocal;

		/// <summary>
		/// A local build-time directory given relative to the project (such as $(IntDir)) is made
		/// absolute against the base directory; trailing separators are dropped.
		/// </summary>
		public void AdjustPaths()
		{
			string buildDir = Directories.BuildTimeDirectoryOnBuildMachine;
			if (BuildTimeDirectoryIsLocal && !string.IsNullOrEmpty(buildDir) && !Path.IsPathRooted(buildDir) && !string.IsNullOrEmpty(Directories.BaseDirectoryOnWindowsMachine))
				buildDir = Path.GetFullPath(Path.Combine(Directories.BaseDirectoryOnWindowsMachine, buildDir));
			Directories.BuildTimeDirectoryOnBuildMachine = buildDir?.TrimEnd('\\', '/');
			Directories.BaseDirectoryOnWindowsMachine = Directories.BaseDirectoryOnWindowsMachine?.TrimEnd('\\', '/');
		}
	}
}
