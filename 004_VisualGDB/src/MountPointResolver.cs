using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using VisualGDB.Mount_Manager;
using System.Text.RegularExpressions;
using VisualGDBExtensibility;
using ZalmeZa.Building;
using ZalmeZa.Commands;

/// <summary>
/// Reads which Windows shares a Linux machine has mounted, so that a path there can be turned
/// into the share's path on Windows (MountModels.MountTable.TranslatePath).
/// </summary>
public class MountPointResolver
{
	static readonly Regex CifsMountLine = new Regex("^//([^/]+)/([^/]+) on (/.*) type cifs");
	readonly ConnectionPool _Connections;

	public MountPointResolver(ConnectionPool connections)
	{
		_Connections = connections;
	}

	/// <summary>
	/// The cifs mounts that 'mount' lists on the SSH host ("//pc/src on /mnt/src type cifs (...)"
	/// gives //pc/src at /mnt/src); none when 'mount' gives no output. A failed connection throws.
	/// </summary>
	public MountModels.MountTable GetMountPoints(string hostName)
	{
		return new MountModels.MountTable(ReadCifsMounts(new RemoteHostSettings { HostName = hostName, Transport = TransportType.SSH }));
	}

	List<MountModels.MountedShare> ReadCifsMounts(RemoteHostSettings host)
	{
		var shares = new List<MountModels.MountedShare>();
		using (var runner = _Connections.Connect(host, ConnectionMode.Lightweight, null))
		{
			var result = runner.RunCommand("mount", "", null, null, -1, CommandFlags.None, null);
			foreach (string line in result.OutputLines ?? new List<string>())
			{
				var m = CifsMountLine.Match(line);
				if (m.Success)
					shares.Add(new MountModels.MountedShare { server = m.Groups[1].Value, share = m.Groups[2].Value, directory = m.Groups[3].Value });
			}
		}
		return shares;
	}

	static readonly Regex WslDriveMount = new Regex("^(/mnt/([a-zA-Z]))(/|$)");

	/// <summary>
	/// The Windows path of a WSL distribution's directory on one of this computer's drives
	/// ("/mnt/c/src" gives C:\src), with the distribution, the drive's mount point in it (/mnt/c)
	/// and the drive's root (C:\). Null for a host that is no WSL distribution and for a
	/// directory on no drive, which is no Windows folder.
	/// </summary>
	public string ExtractWindowsPathOfWSLTarget(RemoteHostSettings host, string linuxPath, out string wslDistribution, out string wslMountPoint, out string winMountPoint)
	{
		wslDistribution = wslMountPoint = winMountPoint = null;
		if (!RemoteHostSettings.IsValid(host) || host.Transport != TransportType.LinuxSubsystem || linuxPath == null)
			return null;
		var m = WslDriveMount.Match(linuxPath);
		if (!m.Success)
			return null;
		var distro = new ExecutionContext(host.HostName);
		wslDistribution = distro.Name;
		wslMountPoint = m.Groups[1].Value;
		winMountPoint = char.ToUpperInvariant(m.Groups[2].Value[0]) + ":\\";
		return distro.LinuxToWindowsPath(linuxPath);
	}

	/// <summary>
	/// Whether the Windows folder is the distribution's directory: wslPath becomes the folder's
	/// path in the distribution, and with createTestFile a file made in the folder must be seen
	/// there. What failed goes to the output.
	/// </summary>
	public bool CheckIfWindowsFolderRepresentsWSLTarget(RemoteHostSettings host, string windowsPath, ref string wslPath, bool createTestFile, OutputLineHandler output)
	{
		string mapped = new ExecutionContext(host?.HostName).WindowsToLinuxPath(windowsPath);
		if (mapped == null)
		{
			output?.Invoke(windowsPath + " is not visible from the Linux subsystem", OutputLineType.Error);
			return false;
		}
		wslPath = mapped;
		if (!createTestFile)
			return true;

		return TestFileIsSeen(_Connections, host, windowsPath, wslPath, output);
	}

	/// <summary>
	/// Whether a file made in the Windows directory is seen in the Linux one ('test -f' on the
	/// host); the file is deleted after. What failed goes to the output.
	/// </summary>
	static bool TestFileIsSeen(ConnectionPool connections, RemoteHostSettings host, string windowsDir, string linuxDir, OutputLineHandler output)
	{
		string name = "mapping_test_" + Guid.NewGuid().ToString("N") + ".tmp";
		string localFile = Path.Combine(windowsDir, name);
		string linuxFile = linuxDir.TrimEnd('/') + "/" + name;
		try
		{
			File.WriteAllText(localFile, "");
			using (var runner = connections.Connect(host, ConnectionMode.Lightweight, null))
			{
				if (!runner.RunCommand("test", "-f " + Quote(linuxFile), null, null, -1, CommandFlags.None, output).Success)
				{
					output?.Invoke($"{localFile} was not found as {linuxFile} on {RemoteHostSettings.GetUserFriendlyComputerName(host)}", OutputLineType.Error);
					return false;
				}
			}
			return true;
		}
		catch (Exception ex)
		{
			output?.Invoke(ex.Message, OutputLineType.Error);
			return false;
		}
		finally
		{
			if (File.Exists(localFile))
				File.Delete(localFile);
		}
	}

	static string Quote(string path) => "'" + path.Replace("'", "'\\''") + "'";

	/// <summary>
	/// Creates the directory in the WSL distribution ('mkdir -p'); whether that succeeded.
	/// </summary>
	public bool EnsureWSLTargetDirectoryExists(string linuxPath, RemoteHostSettings host)
	{
		using (var runner = _Connections.Connect(host, ConnectionMode.Lightweight, null))
			return runner.RunCommand("mkdir", "-p " + Quote(linuxPath), null, null, -1, CommandFlags.None, null).Success;
	}

	/// <summary>
	/// Whether the two paths the user connected are one directory (a test file made on Windows is
	/// seen on the host).
	/// </summary>
	public static bool ValidateManualMapping(RemoteHostSettings host, string windowsDir, string linuxDir, OutputLineHandler output)
	{
		return TestFileIsSeen(AppHost.ActionRunner.Connections, host, windowsDir, linuxDir, output);
	}

	/// <summary>
	/// The path on the host of a Windows directory under one of this computer's shares that the
	/// host has mounted ("C:\Work\App" in share Work of "C:\Work", mounted at /mnt/work, gives
	/// /mnt/work/App), with the share; with validate, a test file must be seen there too.
	/// </summary>
	public static bool TryMapWindowsPathToLinux(RemoteHostSettings host, string windowsDir, ref string linuxPath, bool validate, out SharedWindowsFolder parentShare, OutputLineHandler output)
	{
		parentShare = null;
		try
		{
			var shares = new List<SharedWindowsFolder>();
			using (var searcher = new ManagementObjectSearcher("SELECT Name, Path FROM Win32_Share WHERE Type = 0"))
				foreach (ManagementObject share in searcher.Get())
					shares.Add(new SharedWindowsFolder { ShareName = share["Name"] as string, FolderPath = (share["Path"] as string)?.TrimEnd('\\') });

			var containing = shares.Where(sh => !string.IsNullOrEmpty(sh.FolderPath) && IsUnder(windowsDir, sh.FolderPath, '\\', StringComparison.OrdinalIgnoreCase)).OrderByDescending(sh => sh.FolderPath.Length).FirstOrDefault();
			if (containing == null)
			{
				output?.Invoke("No shared folder of this computer contains " + windowsDir, OutputLineType.Error);
				return false;
			}

			var mounts = AppHost.ActionRunner.Remote.MountPointResolver.ReadCifsMounts(host);
			var mount = mounts.Where(m => string.Equals(m.share, containing.ShareName, StringComparison.OrdinalIgnoreCase)).OrderByDescending(m => string.Equals(m.server, Environment.MachineName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
			if (mount == null)
			{
				output?.Invoke($"\\\\{Environment.MachineName}\\{containing.ShareName} is not mounted on {RemoteHostSettings.GetUserFriendlyComputerName(host)}", OutputLineType.Error);
				return false;
			}

			string subfolder = windowsDir.Substring(containing.FolderPath.Length).Trim('\\').Replace('\\', '/');
			linuxPath = mount.directory.TrimEnd('/') + (subfolder == "" ? "" : "/" + subfolder);
			parentShare = containing;
			return !validate || TestFileIsSeen(AppHost.ActionRunner.Connections, host, windowsDir, linuxPath, output);
		}
		catch (Exception ex)
		{
			output?.Invoke(ex.Message, OutputLineType.Error);
			return false;
		}
	}

	/// <summary>
	/// The Windows path of a directory of the host under one of its Samba shares ('testparm -s'):
	/// the share's network drive here if one is mapped, else \\host\share, and the subfolder;
	/// with validate, a file made there by the host must be seen here.
	/// </summary>
	public static bool TryMapLinuxPathToWindows(RemoteHostSettings host, string linuxPath, ref string windowsPath, bool validate, out SharedUnixFolder parentShare, OutputLineHandler output)
	{
		parentShare = null;
		try
		{
			var shares = ReadSambaShares(host);

			var containing = shares.Where(sh => !string.IsNullOrEmpty(sh.FolderPath) && IsUnder(linuxPath, sh.FolderPath, '/', StringComparison.Ordinal)).OrderByDescending(sh => sh.FolderPath.Length).FirstOrDefault();
			if (containing == null)
			{
				output?.Invoke($"No Samba share of {RemoteHostSettings.GetUserFriendlyComputerName(host)} contains {linuxPath}", OutputLineType.Error);
				return false;
			}

			string unc = $"\\\\{host.HostName}\\{containing.ShareName}";
			using (var searcher = new ManagementObjectSearcher("SELECT Name, ProviderName FROM Win32_MappedLogicalDisk"))
				foreach (ManagementObject disk in searcher.Get())
					if (string.Equals(disk["ProviderName"] as string, unc, StringComparison.OrdinalIgnoreCase))
						containing.LocalNetworkDrive = disk["Name"] as string;

			string subfolder = linuxPath.Substring(containing.FolderPath.Length).Trim('/').Replace('/', '\\');
			string root = string.IsNullOrEmpty(containing.LocalNetworkDrive) ? unc : containing.LocalNetworkDrive;
			windowsPath = subfolder == "" ? root : root + "\\" + subfolder;
			parentShare = containing;
			if (!validate)
				return true;

			string name = "mapping_test_" + Guid.NewGuid().ToString("N") + ".tmp";
			string linuxFile = linuxPath.TrimEnd('/') + "/" + name;
			using (var runner = AppHost.ActionRunner.Connections.Connect(host, ConnectionMode.Lightweight, null))
			{
				try
				{
					if (!runner.RunCommand("touch", Quote(linuxFile), null, null, -1, CommandFlags.None, output).Success || !File.Exists(Path.Combine(windowsPath, name)))
					{
						output?.Invoke($"{linuxFile} was not found as {Path.Combine(windowsPath, name)}", OutputLineType.Error);
						return false;
					}
					return true;
				}
				finally
				{
					runner.RunCommand("rm", "-f " + Quote(linuxFile), null, null, -1, CommandFlags.None, null);
				}
			}
		}
		catch (Exception ex)
		{
			output?.Invoke(ex.Message, OutputLineType.Error);
			return false;
		}
	}

	/// <summary>
	/// The Samba shares of the host ('testparm -s'): each section's name and the folder its 'path'
	/// names (none for a section without one, such as [global]).
	/// </summary>
	public static List<SharedUnixFolder> ReadSambaShares(RemoteHostSettings host)
	{
		var shares = new List<SharedUnixFolder>();
		using (var runner = AppHost.ActionRunner.Connections.Connect(host, ConnectionMode.Lightweight, null))
		{
			var result = runner.RunCommand("testparm", "-s", null, null, -1, CommandFlags.IgnoreStdErr, null);
			SharedUnixFolder current = null;
			foreach (string line in result.OutputLines ?? new List<string>())
			{
				var section = SambaSection.Match(line);
				if (section.Success)
					shares.Add(current = new SharedUnixFolder { ShareName = section.Groups[1].Value });
				var path = SambaPath.Match(line);
				if (path.Success && current != null)
					current.FolderPath = path.Groups[1].Value.Trim().TrimEnd('/');
			}
		}
		return shares;
	}

	static readonly Regex SambaSection = new Regex(@"^\s*\[([^\]]+)\]\s*$");
	static readonly Regex SambaPath = new Regex(@"^\s*path\s*=(.*)$", RegexOptions.IgnoreCase);

	static bool IsUnder(string path, string root, char separator, StringComparison comparison)
	{
		return path != null && (string.Equals(path.TrimEnd(separator), root, comparison) || path.StartsWith(root + separator, comparison));
	}
}
