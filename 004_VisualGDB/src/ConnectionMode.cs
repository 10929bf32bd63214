/// <summary>
/// What a connection to a host is for. A terminal gets a connection of its own; every other use
/// shares the host's pooled connection.
/// </summary>
public enum ConnectionMode
{
	Default,
	Generic,
	Command,
	Terminal,
	Lightweight,
}
