using System;
using System.IO;

/// <summary>
/// A Linux distribution of the Windows Subsystem for Linux that commands run in, and the mapping
/// between Windows paths and its paths. Windows drives appear in it under /mnt/<drive letter>; its
/// own file system appears in Windows under \\wsl$\<name>. Where the program itself runs on Linux,
/// commands run in the local shell and paths are the same on both sides.
/// </summary>
public class ExecutionContext
{
	public readonly string Name;

	/// <summary>
	/// The sudo password that was accepted last, tried first at the next sudo prompt.
	/// </summary>
	public string SavedPassword;

	public ExecutionContext(string name)
	{
		Name = name;
	}

	static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

	string NetworkPrefix => "\\\\wsl$\\" + Name;

	/// <summary>
	/// C:\dir\file becomes /mnt/c/dir/file and \\wsl$\name\dir becomes /dir; a path that already is
	/// a Linux one is returned as it is.
	/// </summary>
	public string WindowsToLinuxPath(string windowsPath)
	{
		if (windowsPath == null || !IsWindows || windowsPath.StartsWith("/"))
			return windowsPath;

		if (windowsPath.StartsWith(NetworkPrefix + "\\", StringComparison.InvariantCultureIgnoreCase))
			return windowsPath.Substring(NetworkPrefix.Length).Replace('\\', '/');

		string fullPath = Path.GetFullPath(windowsPath);
		if (fullPath.Length >= 2 && fullPath[1] == ':')
			return "/mnt/" + char.ToLowerInvariant(fullPath[0]) + fullPath.Substring(2).Replace('\\', '/');
		return null;
	}

	/// <summary>
	/// /mnt/c/dir/file becomes C:\dir\file and any other absolute path \\wsl$\name\path. Null when
	/// the path is not an absolute Linux path.
	/// </summary>
	public string LinuxToWindowsPath(string linuxPath)
	{
		if (linuxPath == null || !linuxPath.StartsWith("/"))
			return null;
		if (!IsWindows)
			return linuxPath;

		if (linuxPath.Length >= 6 && linuxPath.StartsWith("/mnt/") && char.IsLetter(linuxPath[5]) && (linuxPath.Length == 6 || linuxPath[6] == '/'))
			return char.ToUpperInvariant(linuxPath[5]) + ":" + (linuxPath.Length == 6 ? "\\" : linuxPath.Substring(6).Replace('/', '\\'));

		return NetworkPrefix + linuxPath.Replace('/', '\\');
	}

	public override string ToString() => Name;

	/// <summary>
	/// The command line that runs the script file with bash in this distribution from a local
	/// shell (the smart terminal runs a remote command of a WSL target this way).
	/// </summary>
	public string BuildCommandLine(string scriptFile)
	{
		var startInfo = ShellLauncher.CreateStartInfo("bash " + ShellLauncher.QuoteArgument(WindowsToLinuxPath(scriptFile) ?? scriptFile), this);
		return ShellLauncher.QuoteArgument(startInfo.FileName) + " " + startInfo.Arguments;
	}

	/// <summary>
	/// The distribution as a host that commands and toolchains are looked up on.
	/// </summary>
	public ZalmeZa.Commands.RemoteHostSettings GetHostSettings() => new ZalmeZa.Commands.RemoteHostSettings { HostName = Name, Transport = ZalmeZa.Commands.TransportType.LinuxSubsystem };
}
