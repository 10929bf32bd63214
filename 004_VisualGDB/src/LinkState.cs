/// <summary>
/// Connection states with Disconnected as the zero default; Connecting has value 2, after
/// Connected.
/// </summary>
public enum LinkState
{
	Disconnected = 0,
	Connected = 1,
	Connecting = 2,
}
