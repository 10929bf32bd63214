/// <summary>
/// The machine of a Linux project that AddIn's ContextSSHConsole opens a terminal on: the one the
/// program is deployed to (the SSH console commands) or the one it is built on (the SSH terminal
/// commands).
/// </summary>
public enum ConnectionType
{
	DeploymentHost,
	BuildHost,
}
