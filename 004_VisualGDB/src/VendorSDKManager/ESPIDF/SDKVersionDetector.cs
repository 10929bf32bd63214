using System.Collections.Generic;
using System.IO;
using MeldeTia;

namespace VendorSDKManager.ESPIDF
{
	/// <summary>
	/// Reads an SDK's version from a file inside the SDK: each expression yields one version component
	/// (its first group), for example the major, minor and patch defines of a version header.
	/// </summary>
	public class SDKVersionDetector
	{
		public string[] RelativePaths;
		public SerializableRegex[] ComponentExpressions;

		/// <summary>
		/// The first listed file that exists is read; the components are joined with dots. Returns null
		/// when no file exists or an expression does not match.
		/// </summary>
		public string DetectVersion(string sdkPath)
		{
			if (sdkPath == null || RelativePaths == null || ComponentExpressions == null)
				return null;

			foreach (var rel in RelativePaths)
			{
				string file = Path.Combine(sdkPath, rel);
				if (!File.Exists(file))
					continue;

				string text = File.ReadAllText(file);
				List<string> components = new List<string>();
				foreach (var rx in ComponentExpressions)
				{
					var m = rx.Match(text);
					if (m == null || !m.Success || m.Groups.Length < 2)
						return null;
					components.Add(m.Groups[1].Value);
				}
				return string.Join(".", components.ToArray());
			}
			return null;
		}
	}
}
