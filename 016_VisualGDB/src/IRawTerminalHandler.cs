using VisualTTY.DeviceTerminal;

/// <summary>
/// A project extension that opens the device terminal of a debug session in its own way
/// (AddIn's ActivateRawTerminal asks it first; when it does not, the raw terminal window opens
/// with the session's terminal settings).
/// </summary>
public interface IRawTerminalHandler
{
	/// <summary>
	/// True when the extension opened the terminal for the session.
	/// </summary>
	bool TryOpenTerminal(GdbCompletionHost session, DeviceTerminalSettings settings);
}
