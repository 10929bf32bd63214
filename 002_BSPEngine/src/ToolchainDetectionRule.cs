using System;
using System.Collections.Generic;
using System.IO;

namespace BSPEngine
{
	/// <summary>
	/// Finds a toolchain through one of its programs: every directory of PATH (and of
	/// ExtraDirectories) that holds ExecutableName (or ExecutableName.exe) yields the program's
	/// directory with PathStrip trailing components removed, e.g. /usr/bin/gcc with PathStrip 1
	/// gives /usr.
	/// </summary>
	public class ToolchainDetectionRule
	{
		public string ExecutableName;
		public int PathStrip;
		public string[] ExtraDirectories;

		public IEnumerable<string> Detect()
		{
			if (string.IsNullOrEmpty(ExecutableName))
				yield break;

			var seen = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			var directories = new List<string>((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
			if (ExtraDirectories != null)
				directories.AddRange(ExtraDirectories);

			foreach (var dir in directories)
			{
				if (string.IsNullOrEmpty(dir))
					continue;
				string found = null;
				try
				{
					foreach (var name in new[] { ExecutableName, ExecutableName + ".exe" })
						if (File.Exists(Path.Combine(dir, name)))
						{
							found = Path.GetFullPath(dir);
							break;
						}
				}
				catch
				{
				}
				if (found == null)
					continue;

				for (int i = 0; i < PathStrip && found != null; i++)
					found = Path.GetDirectoryName(found.TrimEnd('/', '\\'));
				if (found != null && seen.Add(found))
					yield return found;
			}
		}

		public override string ToString() => ExecutableName;
	}
}
