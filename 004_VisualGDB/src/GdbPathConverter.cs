using System;
using System.IO;

/// <summary>
/// Converts between remote files and their local copies in the remote source cache
/// (SourceMappingContext): a remote file /a/b of a host is kept as &lt;host folder&gt;\a\b.
/// </summary>
internal class GdbPathConverter
{
	/// <summary>
	/// The remote path of a local copy in the cache of any host; null for a file outside the cache.
	/// </summary>
	public string ToRemotePath(string localPath)
	{
		if (string.IsNullOrEmpty(localPath))
			return null;
		string root = SourceMappingContext.CacheRoot.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
		string full = localPath.Trim('"');
		if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
			return null;
		// The first component below the root names the host.
		string rest = full.Substring(root.Length);
		int slash = rest.IndexOfAny(new[] { '\\', '/' });
		return slash < 0 ? "/" : "/" + rest.Substring(slash + 1).Replace('\\', '/');
	}

	/// <summary>
	/// The local copy of a file on the runner's host, downloaded into the cache when it is missing
	/// there (or always, with refresh); null when it cannot be downloaded.
	/// </summary>
	public string GetLocalCopy(CommandRunner2 runner, string remotePath, bool refresh)
	{
		string cache = SourceMappingContext.GetCacheDirectory(runner?.HostSettings, true);
		if (cache == null || string.IsNullOrEmpty(remotePath))
			return null;
		string local = Path.Combine(cache, remotePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
		if (File.Exists(local) && !refresh)
			return local;
		Directory.CreateDirectory(Path.GetDirectoryName(local));
		if (!runner.TryDownloadFile(remotePath, local, out string error))
		{
			Diagnostics2.Log.Warning("Cannot download " + remotePath + ": " + error);
			return null;
		}
		return local;
	}
}
