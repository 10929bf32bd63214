/// <summary>
/// The context of a program that GDB debugs (GdbCompletionHost.GetCommandContext): there is one
/// while the session's GDB runs, so the commands that evaluate expressions in the program are
/// available.
/// </summary>
internal class GdbProgramContext : SessionContext
{
	public readonly GdbSession2 Session;

	public GdbProgramContext(GdbSession2 session)
	{
		Session = session;
	}
}
