using System.Collections.Generic;
using System.IO;
using VisualGDBProjectHelpers;
using ZalmeZa.Commands;

internal partial class PathSegments
{
	/// <summary>
	/// An MSBuild project's include directories live in the project file, which code sense reads as
	/// they are: a directory can only be added there for the build and code sense together. Other
	/// projects keep code-sense-only directories in their make configuration
	/// (SaveDiscoveredDirectories).
	/// </summary>
	public bool CodeSenseDirectoriesAreBuildDirectories => Configuration.Build is VisualGDB.Backend.Subsystems.Build.MSBuild.MSBuildSubsystemSettings;

	/// <summary>
	/// The remote directory of each local code-sense include directory of a remote project: through
	/// the project's source mapping, else through the host's source cache folder (which mirrors the
	/// remote root). Directories that neither covers are left out. Returns null (and no host) for a
	/// project that is not built remotely. Directories of a make configuration may be relative to
	/// the project directory and hold build variables.
	/// </summary>
	public SourceDirMappingEntry[] MapCodeSenseDirectories(string[] directories, out RemoteHostSettings host, bool fromMakeConfiguration)
	{
		host = null;
		if (!IsRemote)
			return null;
		host = BuildHost;
		string cache = SourceMappingContext.GetCacheDirectory(host, false);
		var result = new List<SourceDirMappingEntry>();
		foreach (var dir in directories)
		{
			if (string.IsNullOrEmpty(dir))
				continue;
			string local = dir;
			if (fromMakeConfiguration)
			{
				local = BuildEnv.ExpandVariables(local);
				if (!Path.IsPathRooted(local))
					local = Path.GetFullPath(Path.Combine(ProjectDirectory, local));
			}
			string remote = CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(local, BuildEnv, true);
			if (remote == null && cache != null)
			{
				string rel = NativePath.GetRelativePath2(cache, local, false);
				if (rel != null && !Path.IsPathRooted(rel) && !rel.StartsWith(".."))
					remote = "/" + (rel == "." ? "" : rel.Replace('\\', '/'));
			}
			if (remote != null)
				result.Add(new SourceDirMappingEntry { LocalDir = local, RemoteDir = remote, Source = SourceDirMappingEntry.MappingSource.SourceCache });
		}
		return result.ToArray();
	}
}
