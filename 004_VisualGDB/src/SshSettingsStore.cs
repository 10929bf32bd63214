using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualTTY;

/// <summary>
/// The SSH hosts that the user has set up: one XML file of <see cref="SSHConnectionSettings"/>
/// per host in a folder of the program's data directory.
/// </summary>
public class SshSettingsStore
{
	public readonly string Directory;

	public SshSettingsStore(string directory)
	{
		Directory = directory;
	}

	public static SshSettingsStore Default => new SshSettingsStore(Path.Combine(AppHost.DataDirectory, "SSHKeys"));

	/// <summary>
	/// All stored hosts; a file that cannot be read is left out.
	/// </summary>
	public IEnumerable<SSHConnectionSettings> Connections
	{
		get
		{
			if (!System.IO.Directory.Exists(Directory))
				yield break;
			foreach (var file in System.IO.Directory.GetFiles(Directory, "*.xml"))
			{
				SSHConnectionSettings settings;
				try
				{
					settings = BSPEngine.XmlTools.LoadObject<SSHConnectionSettings>(file);
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "cannot read " + file);
					continue;
				}
				settings.FileName = file;
				yield return settings;
			}
		}
	}

	/// <summary>
	/// The host with this name (the port may differ, case does not matter) and user; null when
	/// none is stored. A null user name matches the first host of that name.
	/// </summary>
	public SSHConnectionSettings FindSSHSettingsForHost(string hostName, string userName)
	{
		return Connections.FirstOrDefault(c => SSHConnectionSettings.HostNamesEqual(c.HostName, hostName) && (userName == null || c.UserName == userName));
	}

	/// <summary>
	/// The stored hosts of this name (case and port aside), whatever their user.
	/// </summary>
	public IEnumerable<SSHConnectionSettings> GetSSHConnections(string hostName)
	{
		return Connections.Where(c => SSHConnectionSettings.HostNamesEqual(c.HostName, hostName));
	}

	/// <summary>
	/// Stores the host in a file of its own, named after the user and host.
	/// </summary>
	public void AddConnection(SSHConnectionSettings settings)
	{
		System.IO.Directory.CreateDirectory(Directory);
		string name = (settings.UserName + "@" + settings.HostName).Replace(':', '_');
		foreach (char c in Path.GetInvalidFileNameChars())
			name = name.Replace(c, '_');
		settings.FileName = Path.Combine(Directory, name + ".xml");
		settings.Save();
	}

	/// <summary>
	/// Writes an edited host back: into its own file, or into a new one as AddConnection makes it
	/// for a host not stored yet. The file of the host as it was stored before (previous), when it
	/// is another one, is removed.
	/// </summary>
	public void UpdateConnection(SSHConnectionSettings settings, SSHConnectionSettings previous)
	{
		if (settings.FileName == null)
			AddConnection(settings);
		else
			settings.Save();

		if (previous?.FileName != null && previous.FileName != settings.FileName && File.Exists(previous.FileName))
			File.Delete(previous.FileName);
	}
}
