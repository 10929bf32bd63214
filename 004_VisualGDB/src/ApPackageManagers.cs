/*
 * Two package-manager clients, one for apt and one for yum, build install or remove command lines
 * and read package listings through an SSH command runner. Probe scores a tool that responds, with
 * apt at 1000 and yum at 500, so apt ranks higher when both exist.
 * GetCommandLineForPackageOperation only builds a string and runs nothing. QueryAllPackages runs
 * listing commands and turns each matching output line into a LinuxPackageInfo.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using VisualTTY;

public class AptPackageManagerClient : ILinuxPackageManagerClient
{
	/// <summary>
	/// Arguments made only of these characters are passed bare; anything else is single-quoted by
	/// QuoteShellArgument.
	/// </summary>
	static readonly Regex SafeShellArgument = new Regex(@"^[A-Za-z0-9._+:~=@/-]+$");

	static string QuoteShellArgument(string argument)
	{
		if (string.IsNullOrEmpty(argument) || SafeShellArgument.IsMatch(argument))
			return argument;

		// Each embedded quote becomes '\'' (close, escaped quote, reopen), so a'b becomes
		// 'a'\''b'.
		return "'" + argument.Replace("'", "'\\''") + "'";
	}

	public string GetCommandLineForPackageOperation(LinuxPackageInfo[] packageName, LinuxPackageInfo.PackageAction action, PackageCommitOptions options)
	{
		// Null means no command: an empty package list or an action other than Install or Remove.
		if (packageName.Length == 0)
			return null;

		string prompt = "";

		if (options?.NoPrompt == true)
			prompt = "-y ";
			
		string verb;

		switch (action)
		{
			case LinuxPackageInfo.PackageAction.Install: verb = "install"; break;
			case LinuxPackageInfo.PackageAction.Remove: verb = "remove"; break;
			default: return null;
		}
			
		// For example, gcc and make with NoPrompt set give "apt-get install -y gcc make".
		return "apt-get " + verb + " " + prompt + string.Join(" ", packageName.Select(x => QuoteShellArgument(x.ID)).ToArray());
	}

	public int Probe(ISSHCommandRunner runner)
	{
		// A non-null result from RunCommand is taken to mean apt is present.
		if (runner.RunCommand("apt -v") != null)
			return 1000;

		return 0;
	}

	public LinuxPackageInfo[] QueryAllPackages(ISSHCommandRunner runner, bool includePossiblyOutdated)
	{
		List<LinuxPackageInfo> output = new List<LinuxPackageInfo>();

		// The -a flag lists every available version, so one package can yield several entries.
		var lines = runner.RunCommand(FileSystemProvider.AttachEnvironmentVariables(runner.SetenvSyntax) + "apt list" + (includePossiblyOutdated ? " -a" : ""));
		if (lines == null)
			throw new Exception("Failed to list packages with apt");

		// Captures name, suite and version from lines like "name/suite version arch ...". Lines
		// without this shape, such as headers, are skipped.
		Regex packageFormat = new Regex(@"^([^/]+)/([^ ]+) ([^ ]+) ");

		foreach (var line in lines)
		{
			// The text from the first bracket onward is the status tag. Lines without a tag stay
			// Available.
			int idx = line.IndexOf('[');

			var m = packageFormat.Match(line);

			if (m.Success)
			{
				LinuxPackageInfo info = new LinuxPackageInfo() { ID = m.Groups[1].Value, Version = m.Groups[3].Value, State = LinuxPackageInfo.PackageState.Available };

				if (idx != -1)
				{
					string state = line.Substring(idx);
					info.RawState = state.Trim(new char[] { ' ', '[', ']' });

					// "installed" is tested first, so a tag naming both installed and upgradable
					// yields Installed.
					if (state.Contains("installed"))
						info.State = LinuxPackageInfo.PackageState.Installed;
					else if (state.Contains("upgradable"))
						info.State = LinuxPackageInfo.PackageState.Upgradeable;
				}

				output.Add(info);
			}
		}

		return output.ToArray();
	}
}

public class YumPackageManagerClient : ILinuxPackageManagerClient
{
	static readonly Regex SafeShellArgument = new Regex(@"^[A-Za-z0-9._+:~=@/-]+$");

	static string QuoteShellArgument(string argument)
	{
		if (string.IsNullOrEmpty(argument) || SafeShellArgument.IsMatch(argument))
			return argument;

		return "'" + argument.Replace("'", "'\\''") + "'";
	}

	public string GetCommandLineForPackageOperation(LinuxPackageInfo[] packageName, LinuxPackageInfo.PackageAction action, PackageCommitOptions options)
	{
		if (packageName.Length == 0)
			return null;

		string prompt = "";

		if (options?.NoPrompt == true)
			prompt = "-y ";

		string verb;

		switch (action)
		{
			case LinuxPackageInfo.PackageAction.Install: verb = "install"; break;
			case LinuxPackageInfo.PackageAction.Remove: verb = "remove"; break;
			default: return null;
		}

		return "yum " + verb + " " + prompt + string.Join(" ", packageName.Select(x => QuoteShellArgument(x.ID)).ToArray());
	}

	public int Probe(ISSHCommandRunner runner)
	{
		if (runner.RunCommand("which yum") != null)
			return 500;

		return 0;
	}

	/// <summary>
	/// Lines that start with a space are appended to the previous line, so a wrapped entry becomes
	/// one record. Such a line with no predecessor is kept as it is.
	/// </summary>
	void ConcatenateMultilineLines(ref string[] A)
	{
		List<string> result = new List<string>();
		foreach (var v in A)
		{
			if (v.StartsWith(" ") && result.Count > 0)
				result[result.Count - 1] += v;
			else
				result.Add(v);
		}

		A = result.ToArray();
	}

	public LinuxPackageInfo[] QueryAllPackages(ISSHCommandRunner runIn, bool includePossiblyOutdated)
	{
		List<LinuxPackageInfo> output = new List<LinuxPackageInfo>();

		var lines = runIn.RunCommand("yum list installed");
		var linesAvailable = runIn.RunCommand("yum list available");

		// Three whitespace-separated fields, with nothing after them. Group 2 is used as the
		// version.
		Regex packageFormat = new Regex(@"^([^ ]+)[ 	]+([^ ]+)[ 	]+([^ ]+)[ 	]*$");

		if (lines == null || linesAvailable == null)
			throw new Exception("Failed to list packages with yum");

		ConcatenateMultilineLines(ref lines);
		ConcatenateMultilineLines(ref linesAvailable);

		// Pass 0 reads installed lines and pass 1 reads available lines, so a name found in both
		// lists is added twice.
		for (int i = 0; i < 2; i++)
		{
			foreach (var line in i == 0 ? lines : linesAvailable)
			{
				var m = packageFormat.Match(line);

				if (m.Success)
				{
					LinuxPackageInfo info = new LinuxPackageInfo() { ID = m.Groups[1].Value, Version = m.Groups[2].Value, State = (i == 0 ? LinuxPackageInfo.PackageState.Installed : LinuxPackageInfo.PackageState.Available) };
					output.Add(info);
				}
			}
		}

		output.Sort((a, b) => a.ID.CompareTo(b.ID));
		return output.ToArray();
	}
}
