using System;
using System.Collections.Generic;
using System.IO;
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
		var shares = new List<MountModels.MountedShare>();
		using (var runner = _Connections.Connect(new RemoteHostSettings { HostName = hostName, Transport = TransportType.SSH }, ConnectionMode.Lightweight, null))
		{
			var result = runner.RunCommand("mount", "", null, null, -1, CommandFlags.None, null);
			foreach (string line in result.OutputLines ?? new List<string>())
			{
				var m = CifsMountLine.Match(line);
				if (m.Success)
					shares.Add(new MountModels.MountedShare { server = m.Groups[1].Value, share = m.Groups[2].Value, directory = m.Groups[3].Value });
			}
		}
		return new MountModels.MountTable(shares);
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

		string name = "mapping_test_" + Guid.NewGuid().ToString("N") + ".tmp";
		string localFile = Path.Combine(windowsPath, name);
		string linuxFile = wslPath.TrimEnd('/') + "/" + name;
		try
		{
			File.WriteAllText(localFile, "");
			using (var runner = _Connections.Connect(host, ConnectionMode.Lightweight, null))
			{
				if (!runner.RunCommand("test", "-f '" + linuxFile.Replace("'", "'\\''") + "'", null, null, -1, CommandFlags.None, output).Success)
				{
					output?.Invoke($"{localFile} was not found as {linuxFile} in the Linux subsystem", OutputLineType.Error);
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

	/// <summary>
	/// Creates the directory in the WSL distribution ('mkdir -p'); whether that succeeded.
	/// </summary>
	public bool EnsureWSLTargetDirectoryExists(string linuxPath, RemoteHostSettings host)
	{
		using (var runner = _Connections.Connect(host, ConnectionMode.Lightweight, null))
			return runner.RunCommand("mkdir", "-p '" + linuxPath.Replace("'", "'\\''") + "'", null, null, -1, CommandFlags.None, null).Success;
	}
}
