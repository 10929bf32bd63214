using System.Collections.Generic;
using System.Text.RegularExpressions;
using VisualGDBExtensibility;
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
}
