/// <summary>
/// The kinds of work that a host runs, for which its execution context is asked
/// (AppHost.WslDistributions.GetExecutionContext).
/// </summary>
public static class HostKinds
{
	public enum PlatformKind
	{
		/// <summary>
		/// The project's unit tests, whose test framework lies on this computer.
		/// </summary>
		UnitTest,
	}
}
