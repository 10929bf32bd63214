/// <summary>
/// The IDE's wrapper of one running GDB debug session. When a session starts or changes state,
/// the tool windows (GDB session, registers, real-time watch, profiler, terminals) are handed
/// this wrapper to attach to it; commands that act on the running session (step over
/// interrupts, restart device) hold it while it lasts.
/// </summary>
public class GdbCompletionHost
{
	/// <summary>
	/// The GDB session that the wrapper stands for.
	/// </summary>
	public readonly GdbSession2 Session;

	/// <summary>
	/// The consoles of the session (its program, its gdbserver, GDB's own output), which the IDE's
	/// console windows show.
	/// </summary>
	public VisualGDB.Add_In.ConsoleManager Consoles { get; } = new VisualGDB.Add_In.ConsoleManager();

	/// <summary>
	/// Raised when the session is about to close, so that what hangs on it can save its settings.
	/// </summary>
	public event System.EventHandler CloseRequested;

	public GdbCompletionHost(GdbSession2 session)
	{
		Session = session;
	}
}
