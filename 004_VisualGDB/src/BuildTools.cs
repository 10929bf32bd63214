using Dravidor.PropertyEngine;

/// <summary>
/// Build rules of project model targets.
/// </summary>
public static partial class BuildTools
{
	/// <summary>
	/// What is known about how a target is defined: the statement of the build script that
	/// defines it.
	/// </summary>
	public partial class BuildRuleInfo
	{
		public StatementReference Statement;

		/// <summary>
		/// Where the statement stands.
		/// </summary>
		public TargetBacktraceEntry Location;

		/// <summary>
		/// The other statements that the build reports for the target (its compile options,
		/// definitions, include directories and link libraries).
		/// </summary>
		public BuildRuleInfo[] Dependencies;

		public override string ToString() => Location.ToString();
	}
}
