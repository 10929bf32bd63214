using System;
using System.Collections.Generic;
using System.IO;

namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// How local source paths map to the paths that GDB and the build tools use.
	/// </summary>
	public class SourceDirMapping
	{
		public List<SourceDirMappingEntry> Directories = new List<SourceDirMappingEntry>();
		public GDBPathStyle PathStyle;
		/// <summary>
		/// Local directory that absolute paths reported by the tools are resolved against, or null.
		/// </summary>
		public string LocalDirForAbsolutePaths;

		/// <summary>
		/// Turns "c:\dir\file" into "/cygdrive/c/dir/file" (cygdrive set) or "/c/dir/file" (MinGW
		/// form). A path without a drive only gets forward slashes.
		/// </summary>
		public static string ConvertWindowsLikePathToCygdriveOrMinGWForm(string path, bool cygdrive)
		{
			if (path == null)
				return null;
			string result = path.Replace('\\', '/');
			if (result.Length >= 2 && result[1] == ':' && char.IsLetter(result[0]))
			{
				string rest = result.Substring(2);
				if (rest != "" && !rest.StartsWith("/"))
					rest = "/" + rest;
				result = (cygdrive ? "/cygdrive/" : "/") + char.ToLowerInvariant(result[0]) + rest;
			}
			return result;
		}

		/// <summary>
		/// This mapping with what it leaves open taken from the base (the toolchain's): its own
		/// entries come first, then those of the base; an Unknown path style and a missing
		/// directory for absolute paths are inherited.
		/// </summary>
		public SourceDirMapping CombineWithBase(SourceDirMapping baseMapping)
		{
			if (baseMapping == null)
				return this;
			var result = new SourceDirMapping
			{
				PathStyle = PathStyle != GDBPathStyle.Unknown ? PathStyle : baseMapping.PathStyle,
				LocalDirForAbsolutePaths = LocalDirForAbsolutePaths ?? baseMapping.LocalDirForAbsolutePaths,
			};
			result.Directories.AddRange(Directories);
			result.Directories.AddRange(baseMapping.Directories);
			return result;
		}

		/// <summary>
		/// The path under which GDB and the build tools see a local file. The entry with the longest
		/// local directory that holds the path maps it to its remote directory ($(Name) variables in
		/// the entries are expanded through env). Without such an entry, a strict mapping gives
		/// null; otherwise the path is converted by the path style (a remote Unix target has no
		/// such form and gives null).
		/// </summary>
		public string LocalSourcePathToGDBSourcePath(string localPath, BuildEnvironment env, bool strict)
		{
			if (string.IsNullOrEmpty(localPath))
				return null;

			string bestRest = null, bestRemote = null;
			int bestLength = -1;
			foreach (var entry in Directories)
			{
				string localDir = Expand(entry.LocalDir, env), remoteDir = Expand(entry.RemoteDir, env);
				if (string.IsNullOrEmpty(localDir) || remoteDir == null)
					continue;
				string rest = GetRest(localPath.Replace('\\', '/'), localDir.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);
				if (rest != null && localDir.Length > bestLength)
				{
					bestLength = localDir.Length;
					bestRest = rest;
					bestRemote = remoteDir;
				}
			}
			if (bestRemote != null)
				return CombineUnix(bestRemote, bestRest);

			if (strict)
				return null;

			switch (PathStyle)
			{
				case GDBPathStyle.RemoteUnix:
					return null;
				case GDBPathStyle.CygwinUnixSlash:
				case GDBPathStyle.MinGWUnixSlash:
					return localPath.Replace('\\', '/');
				case GDBPathStyle.CygwinWindowsSlash:
				case GDBPathStyle.MinGWWindowsSlash:
					return localPath.Replace('/', '\\');
				case GDBPathStyle.CygwinCygdrive:
					return ConvertWindowsLikePathToCygdriveOrMinGWForm(localPath, true);
				case GDBPathStyle.MinGWSingleLetterFolder:
					return ConvertWindowsLikePathToCygdriveOrMinGWForm(localPath, false);
				case GDBPathStyle.Win10LXSS:
					return "/mnt" + ConvertWindowsLikePathToCygdriveOrMinGWForm(localPath, false);
				default:
					return localPath;
			}
		}

		/// <summary>
		/// The local file behind a path that GDB or the build tools report: the entry with the
		/// longest remote directory that holds it maps it back to its local directory; else an
		/// absolute Unix path is taken under LocalDirForAbsolutePaths when that is set. Without
		/// either, a strict mapping or a path on a remote machine gives null; a path of this
		/// machine is converted back from the path style's form.
		/// </summary>
		public string GDBSourcePathToLocalSourcePath(string gdbPath, BuildEnvironment env, bool isRemote, bool strict)
		{
			if (string.IsNullOrEmpty(gdbPath))
				return null;

			string unixPath = gdbPath.Replace('\\', '/');
			// Remote Unix paths tell names apart by case; the Windows-hosted styles do not.
			var comparison = (isRemote || PathStyle == GDBPathStyle.RemoteUnix) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			string bestRest = null, bestLocal = null;
			int bestLength = -1;
			foreach (var entry in Directories)
			{
				string localDir = Expand(entry.LocalDir, env), remoteDir = Expand(entry.RemoteDir, env);
				if (string.IsNullOrEmpty(localDir) || string.IsNullOrEmpty(remoteDir))
					continue;
				string rest = GetRest(unixPath, remoteDir.Replace('\\', '/'), comparison);
				if (rest != null && remoteDir.Length > bestLength)
				{
					bestLength = remoteDir.Length;
					bestRest = rest;
					bestLocal = localDir;
				}
			}
			if (bestLocal != null)
				return bestRest == "" ? bestLocal : Path.Combine(bestLocal, bestRest.Replace('/', Path.DirectorySeparatorChar));

			string absoluteRoot = Expand(LocalDirForAbsolutePaths, env);
			if (!string.IsNullOrEmpty(absoluteRoot) && unixPath.StartsWith("/"))
				return Path.Combine(absoluteRoot, unixPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));

			if (strict || isRemote)
				return null;

			switch (PathStyle)
			{
				case GDBPathStyle.CygwinCygdrive:
					return FromDriveFolderForm(unixPath, "/cygdrive/") ?? gdbPath;
				case GDBPathStyle.MinGWSingleLetterFolder:
					return FromDriveFolderForm(unixPath, "/") ?? gdbPath;
				case GDBPathStyle.Win10LXSS:
					return FromDriveFolderForm(unixPath, "/mnt/") ?? gdbPath;
				default:
					return gdbPath;
			}
		}

		static string Expand(string path, BuildEnvironment env)
		{
			if (path == null || env == null)
				return path;
			return env.ExpandVariables(path);
		}

		/// <summary>
		/// The part of path below dir ("" for dir itself), or null when dir does not hold it. Both
		/// use forward slashes.
		/// </summary>
		static string GetRest(string path, string dir, StringComparison comparison)
		{
			dir = dir.TrimEnd('/');
			if (string.Equals(path.TrimEnd('/'), dir, comparison))
				return "";
			if (path.StartsWith(dir + "/", comparison))
				return path.Substring(dir.Length + 1);
			return null;
		}

		static string CombineUnix(string dir, string rest)
		{
			if (rest == "")
				return dir;
			return dir.TrimEnd('/', '\\') + "/" + rest;
		}

		/// <summary>
		/// "/cygdrive/c/dir" (prefix "/cygdrive/"), "/c/dir" (prefix "/") or "/mnt/c/dir" (prefix
		/// "/mnt/") as "c:/dir"; null when the path has no drive letter after the prefix.
		/// </summary>
		static string FromDriveFolderForm(string path, string prefix)
		{
			int at = prefix.Length;
			if (!path.StartsWith(prefix) || path.Length <= at || !char.IsLetter(path[at]) || (path.Length > at + 1 && path[at + 1] != '/'))
				return null;
			return path[at] + ":" + (path.Length > at + 1 ? path.Substring(at + 1) : "/");
		}
	}
}
