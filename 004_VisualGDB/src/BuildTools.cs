using Dravidor.PropertyEngine;

/// <summary>
/// Build rules of project model targets.
/// </summary>
public static class BuildTools
{
	/// <summary>
	/// What is known about how a target is defined: the statement of the build script that
	/// defines it.
	/// </summary>
	public class BuildRuleInfo
	{
		public StatementReference Statement;
	}
}
