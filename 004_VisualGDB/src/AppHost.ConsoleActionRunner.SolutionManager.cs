public static partial class AppHost
{
	public partial class ConsoleActionRunner
	{
		/// <summary>
		/// A command-line run has no IDE and so no open solution.
		/// </summary>
		public ISolutionManager SolutionManager => null;
	}
}
