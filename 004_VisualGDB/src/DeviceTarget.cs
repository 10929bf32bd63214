/// <summary>
/// Receives the raw output of a piped process: first the pipe itself, then its text as it comes
/// (SwitchState.On for standard output, Off for errors), and last the exit code.
/// </summary>
public interface DeviceTarget
{
	void PipeCreated(IPipedProcess pipe);
	void TextReceived(string text, SwitchState stream);
	void PipeClosed(int? exitCode);
}
