using System;
using ManagedLibSSH2.Connections;
using VisualTTY;

/// <summary>
/// Opens the graphical SSH terminal of the program for a connected machine.
/// </summary>
internal static class zv4
{
	/// <summary>
	/// Shows a terminal window on the connection and returns when the user closes it.
	/// </summary>
	public static void c(SshConnectionInfo connection, SSHConnectionSettings settings, string initialCommand, bool closeOnExit)
	{
		// The terminal window is the separate program of part 015; the core holds no terminal
		// window of its own.
		connection?.Dispose();
		throw new NotSupportedException("Cannot open a terminal to " + settings?.HostName + ": the graphical SSH terminal is not part of this program");
	}
}
