/// <summary>
/// Controls a running program: stops it (w), interrupts it (q; false when it cannot be) and sends
/// it a line of input (l).
/// </summary>
public interface IProcessControl
{
	void w();
	bool q();
	void l(string line);
}
