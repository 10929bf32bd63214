/// <summary>
/// The program console of a started debug session (the session object of DebugLaunchContext).
/// </summary>
internal static class DebugSessionConsole
{
	/// <summary>
	/// Whether the session's program writes to the package's program console instead of a console
	/// of its own: so it is when the session runs GDB, which gives the program the terminal that
	/// the console shows. The IDE's windows are put back after such a session.
	/// </summary>
	public static bool IsConsoleRedirected(this IDebugCustomizationService session) => session?.Profile != null;
}
