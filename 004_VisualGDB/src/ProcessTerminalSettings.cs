/// <summary>
/// The terminal that a command target gives its pseudo-terminal programs (FileSystemHost: the
/// terminal type that the SSH server is asked for).
/// </summary>
public class ProcessTerminalSettings
{
	public readonly string TerminalType;

	public ProcessTerminalSettings(string terminalType)
	{
		TerminalType = terminalType;
	}
}
