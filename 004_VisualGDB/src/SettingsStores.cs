using System.IO;
using ZalmeZa.Commands;

/// <summary>
/// The stores of the user's own settings that an action host keeps (AppHost.ActionRunner.Stores):
/// the SSH hosts, the host aliases and the host-wide settings of each host.
/// </summary>
public class SettingsStores
{
	public readonly SshSettingsStore SshSettingsStore;
	public readonly AliasDatabase AliasStore;
	public readonly HostConfiguration.Database HostDirectoryResolver = new HostConfiguration.Database();

	public SettingsStores(SshSettingsStore sshSettingsStore)
	{
		SshSettingsStore = sshSettingsStore;
		AliasStore = new AliasDatabase(Path.Combine(AppHost.DataDirectory, "HostAliases.xml"));
	}
}
