using System;

/// <summary>
/// Made before a runner takes commands after a pause (such as a question that the user may leave
/// open for a long time): a remote runner whose SSH connection has dropped in the meantime signs
/// in again, so that the commands that follow do not fail one by one. A local runner needs
/// nothing.
/// </summary>
internal class SessionGuard
{
	public SessionGuard(CommandRunner2 runner)
	{
		if (runner == null)
			throw new ArgumentNullException("runner");
		if (runner.target is FileSystemHost host && !host.TestConnection())
			host.Connection.Connect();
	}
}
