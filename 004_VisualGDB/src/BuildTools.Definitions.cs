using Dravidor.PropertyEngine;
using MeldeTia.Tools;

/// <summary>
/// The build rules that the target definitions give (apart from BuildTools.cs, which the project
/// model builds on, while the definitions wait on their statement rules).
/// </summary>
public static partial class BuildTools
{
	public partial class BuildRuleInfo
	{
		/// <summary>
		/// The target definition that tells how the target is edited; null for a statement that
		/// is only related to the target.
		/// </summary>
		public ComponentLocation.Definition Definition;
	}

	/// <summary>
	/// Gives each target of the model the rule of the outermost statement of its backtrace (the
	/// one that the project's own script calls) that the definitions know; a target made by no
	/// known statement has no rule.
	/// </summary>
	public static void ApplyDefinitions(ProjectModel2 model, ComponentLocation definitions)
	{
		foreach (ProjectModel2.ProjectTarget target in model.Targets)
			target.BuildRule = FindRule(target, definitions);
	}

	static BuildRuleInfo FindRule(ProjectModel2.ProjectTarget target, ComponentLocation definitions)
	{
		TargetBacktraceEntry[] backtrace = target.BacktraceEntries;
		if (backtrace == null || definitions == null)
			return null;

		// The backtrace runs from the innermost call outwards.
		for (int i = backtrace.Length - 1; i >= 0; i--)
		{
			ComponentLocation.Definition definition = definitions.FindDefinition(backtrace[i].StatementName);
			if (definition == null)
				continue;

			return new BuildRuleInfo
			{
				Statement = new StatementReference { Backtrace = backtrace[i], IsPrimary = true },
				Location = backtrace[i],
				Definition = definition,
				Dependencies = target.Statements.EnsureNotNull().ArraySelect(s => target.ExpandBacktrace(s.Backtrace)).ArraySelect(e => new BuildRuleInfo { Statement = new StatementReference { Backtrace = e, IsPrimary = true }, Location = e }),
			};
		}
		return null;
	}
}
