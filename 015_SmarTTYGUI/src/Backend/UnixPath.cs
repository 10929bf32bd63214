using System.Collections.Generic;

namespace SmarTTY.GUI.Backend
{
	/// <summary>
	/// Paths on the remote (POSIX) side, separated by '/' whatever the local system uses.
	/// </summary>
	public static class UnixPath
	{
		/// <summary>
		/// Drops empty and "." parts and resolves ".."; "/a//b/./c/../d/" gives "/a/b/d". A ".."
		/// above a relative start is kept, one above the root is dropped.
		/// </summary>
		public static string Normalize(string path)
		{
			if (string.IsNullOrEmpty(path))
				return path;
			bool absolute = path.StartsWith("/");
			var parts = new List<string>();
			foreach (var part in path.Split('/'))
			{
				if (part == "" || part == ".")
					continue;
				if (part == "..")
				{
					if (parts.Count > 0 && parts[parts.Count - 1] != "..")
						parts.RemoveAt(parts.Count - 1);
					else if (!absolute)
						parts.Add(part);
					continue;
				}
				parts.Add(part);
			}
			string result = string.Join("/", parts);
			return absolute ? "/" + result : (result == "" ? "." : result);
		}

		/// <summary>
		/// The part before the last '/': "/home/user/a.txt" gives "/home/user", "/a" gives "/",
		/// and a name without '/' gives "".
		/// </summary>
		public static string GetDirectoryName(string path)
		{
			if (path == null)
				return null;
			path = path.TrimEnd('/');
			int idx = path.LastIndexOf('/');
			if (idx == -1)
				return "";
			return idx == 0 ? "/" : path.Substring(0, idx);
		}

		public static string GetFileName(string path)
		{
			if (path == null)
				return null;
			int idx = path.LastIndexOf('/');
			return idx == -1 ? path : path.Substring(idx + 1);
		}

		public static string Combine(string dir, string name)
		{
			if (string.IsNullOrEmpty(dir) || name.StartsWith("/"))
				return name;
			return dir.TrimEnd('/') + "/" + name;
		}
	}

	/// <summary>
	/// Sizes for people: 1536 gives "1.5 K" (binary units).
	/// </summary>
	public static class SizeFormatter
	{
		public static string Format(long size, bool withBytesSuffix)
		{
			string[] units = { "", "K", "M", "G", "T" };
			double value = size;
			int unit = 0;
			while (value >= 1024 && unit < units.Length - 1)
			{
				value /= 1024;
				unit++;
			}
			string text = unit == 0 ? size.ToString() : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} {1}", value, units[unit]);
			return withBytesSuffix ? text + (unit == 0 ? " bytes" : "B") : text;
		}

		public static string GetFileSizeString(this long size) => Format(size, false);
	}
}
