using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Project;

/// <summary>
/// A main-menu or toolbar command of the add-in. MenuCommandManager registers it; IsSupported is
/// cleared there when the edition tier or the Android setup does not allow the command, and such
/// a command stays hidden. On each startup-project change ApplyProjectSpecificVisibility decides,
/// by the command's visibility rule, whether it shows for that project.
/// </summary>
internal abstract class CommandBase3 : CommandBase2
{
	/// <summary>
	/// The menu or toolbar area a command belongs to.
	/// </summary>
	public enum CommandPlacement
	{
		Tools,
		ToolsNoSolution,
		Settings,
		Team,
		Debug,
		Project,
		ProjectSpecific,
		ToolstripMenu,
		BeforeCompile,
		IntegrationTest,
	}

	/// <summary>
	/// The kind of startup project for which a project command shows.
	/// </summary>
	public enum VisibilityRule
	{
		VisualGDBProject,
		EmbeddedProject,
		LinuxProject,
		CMakeProject,
		ProfilableProject,
		SpecificProjectKind,
	}

	protected readonly AddIn Instance;
	public readonly CommandPlacement Category;
	public readonly VisibilityRule? Rule;
	public readonly bool RequiresAndroid;
	public bool IsSupported = true;
	public bool ShowInToolbar = true;
	/// <summary>
	/// Set by a command that must stay available whatever the edition tier allows (About, through
	/// which a licence is entered): MenuCommandManager's clearing of IsSupported does not hide it.
	/// </summary>
	public bool AlwaysEnabled;
	/// <summary>
	/// Set by commands that act on whichever project is the startup project when they run,
	/// rather than on a project fixed when they were created.
	/// </summary>
	public bool DynamicStartupProject;
	private bool m_VisibleForProject = true;

	protected CommandBase3(AddIn parent, CommandPlacement placement, bool requiresAndroid, Enum id, string contextGuid)
		: base(id, contextGuid)
	{
		Instance = parent;
		Category = placement;
		RequiresAndroid = requiresAndroid;
	}

	/// <summary>
	/// A project command: it shows only while the startup project matches the rule.
	/// </summary>
	protected CommandBase3(AddIn parent, VisibilityRule rule, bool requiresAndroid, Enum id, string contextGuid)
		: this(parent, CommandPlacement.ProjectSpecific, requiresAndroid, id, contextGuid)
	{
		Rule = rule;
		m_VisibleForProject = false;
	}

	public abstract void Execute();

	public virtual void ApplyProjectSpecificVisibility(ProjectStatus type, VisualGDBProjectSettings2 settings, bool androidInstalled)
	{
		if (Rule.HasValue)
			m_VisibleForProject = MatchesRule(Rule.Value, settings);
	}

	private static bool MatchesRule(VisibilityRule rule, VisualGDBProjectSettings2 settings)
	{
		if (settings == null)
			return false;

		switch (rule)
		{
			case VisibilityRule.EmbeddedProject:
				return settings.Project is EmbeddedProjectSubsystemSettings;
			case VisibilityRule.LinuxProject:
				return settings.Project is LinuxProjectSubsystemSettings;
			case VisibilityRule.CMakeProject:
				return ProjectKindDetector.HasCMakeProjectMode(settings);
			default:
				return true;
		}
	}

	protected override bool UpdateState() => (IsSupported || AlwaysEnabled) && ShowInToolbar && m_VisibleForProject;

	protected override void Invoke() => Execute();
}
