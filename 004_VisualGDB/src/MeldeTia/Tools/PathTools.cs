using System.IO;

namespace MeldeTia.Tools
{
	public static class PathTools
	{
		/// <summary>
		/// The file name of a path, as a short label ("Caching Project.vgdbproj...").
		/// </summary>
		public static string GetShortName(string path) => string.IsNullOrEmpty(path) ? path : Path.GetFileName(path);
	}
}
