using System;
using System.IO;

namespace VisualGDB.WPF.Embedded
{
	/// <summary>
	/// What the ESP-IDF download window asks of git and of the checkout database: the output of a
	/// git command, and a checkout's location as the database keeps it (relative to the folder
	/// that the toolchain's checkouts sit in, see EspressifToolchainInfo.GetCheckoutDirectory).
	/// </summary>
	public static class IDFCheckoutSelector
	{
		/// <summary>
		/// The output lines of git; an exception when git cannot start or fails.
		/// </summary>
		public static string[] RunGitAndGetOutput(EspressifToolchainInfo toolchain, string workingDirectory, string arguments)
		{
			var cmd = GitCommandBuilder.Build(toolchain, workingDirectory, arguments);
			return ProcessRunner.RunAndReturnOutput(null, cmd.Command, cmd.Arguments, cmd.WorkingDirectory, cmd.Environment)
				?? throw new Exception("git " + arguments + " failed");
		}

		/// <summary>
		/// The path relative to the base directory, with '/' separators (C:\SysGCC\esp32 and
		/// C:\SysGCC\esp32\esp-idf\master give esp-idf/master); a path outside it stays whole.
		/// </summary>
		public static string Win32PathToRelativeCygwinPath(string baseDirectory, string path)
		{
			string fullPath = Path.GetFullPath(path);
			string root = Path.GetFullPath(baseDirectory).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
			if (fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
				return fullPath.Substring(root.Length).Replace('\\', '/');
			return fullPath;
		}
	}
}
