using System;
using System.Diagnostics;
using System.IO;
using System.Text;

/// <summary>
/// Starts Linux command lines: through wsl.exe (in the default distribution, or the one given) on
/// Windows, through /bin/sh where the program runs on Linux itself.
/// </summary>
public static class ShellLauncher
{
	static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

	/// <summary>
	/// A process that runs the Linux command line, with no window and no shell of its own on the
	/// Windows side.
	/// </summary>
	public static ProcessStartInfo CreateStartInfo(string commandLine, ExecutionContext distro = null)
	{
		ProcessStartInfo info;
		if (IsWindows)
		{
			string arguments = (distro?.Name != null ? "-d " + QuoteArgument(distro.Name) + " " : "") + "-e sh -c " + QuoteArgument(commandLine);
			info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wsl.exe"), arguments);
		}
		else
			info = new ProcessStartInfo("/bin/sh", "-c " + QuoteArgument(commandLine));

		info.UseShellExecute = false;
		info.CreateNoWindow = true;
		return info;
	}

	/// <summary>
	/// The prompt program: runs the script given as its argument inside a pseudo-terminal
	/// (util-linux's script), or for "&lt;makepty&gt;" prints the terminal's device after a "+" and
	/// keeps it open for a program to attach to.
	/// </summary>
	public static string GetMonoPrompt()
	{
		return "sh -c 'if [ \"$1\" = \"<makepty>\" ]; then exec script -qfc \"echo +\\$(tty); exec sleep 2147483647\" /dev/null; else exec script -qfec \"bash \\\"$1\\\"\" /dev/null; fi' prompt";
	}

	/// <summary>
	/// Escapes what a POSIX shell would expand inside double quotes (\ " $ `), so that a path can
	/// be passed in quotes as it is.
	/// </summary>
	public static string EscapeSpacesAndOtherSpecialSymbolsForProcessLaunch(string text)
	{
		var result = new StringBuilder();
		foreach (char c in text)
		{
			if (c == '\\' || c == '"' || c == '$' || c == '`')
				result.Append('\\');
			result.Append(c);
		}
		return result.ToString();
	}

	/// <summary>
	/// Quotes one argument of a process command line so that it reaches the process unchanged
	/// (backslashes are doubled only before a quote).
	/// </summary>
	internal static string QuoteArgument(string argument)
	{
		var result = new StringBuilder("\"");
		int backslashes = 0;
		foreach (char c in argument)
		{
			if (c == '\\')
			{
				backslashes++;
				continue;
			}
			result.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
			backslashes = 0;
			result.Append(c);
		}
		result.Append('\\', backslashes * 2);
		return result.Append('"').ToString();
	}
}
