/// <summary>
/// Controls a running program: stops it, interrupts it (false when it cannot be) and sends it a
/// line of input.
/// </summary>
public interface IProcessControl
{
	void Stop();
	bool Interrupt();
	void SendLine(string line);
}
