using System.Collections.Generic;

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
	}
}
