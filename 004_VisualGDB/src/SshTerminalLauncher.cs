using System;
using ManagedLibSSH2.Connections;
using VisualTTY;

/// <summary>
/// Opens the graphical SSH terminal of the program for a connected machine.
/// </summary>
internal static class SshTerminalLauncher
{
	/// <summary>
	/// Starts the terminal program (part 015, as SessionLauncher starts it) on the connection's
	/// settings, which it reads from a file named by its /ssh: switch.
	/// </summary>
	public static void Launch(SshConnectionInfo connection, SSHConnectionSettings settings, string initialCommand, bool closeOnExit)
	{
		connection?.Dispose();
		settings.FileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SSH-" + Guid.NewGuid().ToString("N") + ".xml");
		settings.Save();
		SessionLauncher.LaunchSshSession(settings.FileName);
	}
}
