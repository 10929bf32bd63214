using ZalmeZa.Terminal.LowLevel;

/// <summary>
/// Something a device terminal can connect to (a serial port or a network address), as the
/// endpoint lists show it. Two endpoint objects may stand for the same port.
/// </summary>
public interface ITerminalEndpoint
{
	string Name { get; }

	LowLevelTerminalEndpointIcon Icon { get; }

	bool IsSameEndpoint(ITerminalEndpoint endpoint);
}
