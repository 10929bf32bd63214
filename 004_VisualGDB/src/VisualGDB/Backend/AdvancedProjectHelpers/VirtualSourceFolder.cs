using System;
using System.Collections.Generic;

namespace VisualGDB.Backend.AdvancedProjectHelpers
{
	/// <summary>
	/// A folder of the project tree that exists only in the project settings: it groups source
	/// files (paths relative to the target) under a name, and may hold further folders.
	/// </summary>
	public class VirtualSourceFolder
	{
		public string Name;
		public List<string> Files = new List<string>();
		public List<VirtualSourceFolder> Subfolders = new List<VirtualSourceFolder>();

		/// <summary>
		/// Compares paths as the Windows file system does: case does not matter, and '/' and '\'
		/// count as the same separator.
		/// </summary>
		public class PathComparer : IEqualityComparer<string>
		{
			public static readonly PathComparer Instance = new PathComparer();

			static string Normalize(string path) => path?.Replace('\\', '/');

			public bool Equals(string x, string y) => StringComparer.OrdinalIgnoreCase.Equals(Normalize(x), Normalize(y));

			public int GetHashCode(string obj) => obj == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Normalize(obj));
		}
	}
}
