using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDBProjectHelpers;
using ZalmeZa.Commands;

/// <summary>
/// The remote source cache: local copies of a build machine's header directories, so that
/// IntelliSense can read them. Each host has a folder under AppHost.CacheRoot\RemoteSourceCache in
/// which the remote path /a/b is kept as &lt;folder&gt;\a\b, so the folder stands for the remote root.
/// </summary>
internal class SourceMappingContext
{
	const string CacheFolderName = "RemoteSourceCache";

	/// <summary>
	/// The cache root of all hosts.
	/// </summary>
	public static string CacheRoot => Path.Combine(AppHost.CacheRoot, CacheFolderName);

	/// <summary>
	/// The folder that mirrors the host's file system; null for this machine (no valid host).
	/// With create, the folder is made when missing.
	/// </summary>
	public static string GetCacheDirectory(RemoteHostSettings host, bool create)
	{
		if (!RemoteHostSettings.IsValid(host))
			return null;
		string key = (string.IsNullOrEmpty(host.UserName) ? "" : host.UserName + "@") + host.HostName;
		foreach (var ch in Path.GetInvalidFileNameChars())
			key = key.Replace(ch, '_');
		string dir = Path.Combine(CacheRoot, key);
		if (create)
			Directory.CreateDirectory(dir);
		return dir;
	}

	/// <summary>
	/// Adds the host's cache folder to the mapping as the local copy of the remote root (a
	/// SourceCache entry, rebuilt on each load); nothing when the host has no cache folder yet.
	/// Longer remote directories of other entries still win over it.
	/// </summary>
	public void AddCacheMapping(RemoteHostSettings host, SourceDirMapping mapping)
	{
		string dir = GetCacheDirectory(host, false);
		if (dir == null || !Directory.Exists(dir))
			return;
		mapping.Directories.Add(new SourceDirMappingEntry { LocalDir = dir, RemoteDir = "/", Source = SourceDirMappingEntry.MappingSource.SourceCache });
	}

	/// <summary>
	/// The local directory for each remote directory: the one that the mapping gives for it, or
	/// else its place in the host's cache folder.
	/// </summary>
	public List<string> MapRemoteDirectories(RemoteHostSettings host, IEnumerable<string> remoteDirectories, SourceDirMapping mapping, BuildEnvironment env)
	{
		string cache = null;
		var result = new List<string>();
		foreach (var dir in remoteDirectories)
		{
			string local = mapping?.GDBSourcePathToLocalSourcePath(dir, env, true, true);
			if (local == null)
			{
				cache = cache ?? GetCacheDirectory(host, true);
				if (cache == null)
					continue;
				local = Path.Combine(cache, dir.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
			}
			result.Add(local);
		}
		return result;
	}
}
