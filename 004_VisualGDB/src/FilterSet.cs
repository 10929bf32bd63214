using System;

/// <summary>
/// The choices of the project filter above a build message list: all projects, one project (any
/// configuration), one file, or one project in one configuration.
/// </summary>
public class FilterSet
{
	ProjectOrFileOrConfigurationPair _SelectedFilterObject;

	/// <summary>
	/// The selected choice; null shows everything.
	/// </summary>
	public ProjectOrFileOrConfigurationPair SelectedFilterObject
	{
		get => _SelectedFilterObject;
		set
		{
			_SelectedFilterObject = value;
			SelectedFilterChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public event EventHandler SelectedFilterChanged;

	/// <summary>
	/// One choice of the filter. A null project file matches every project, a null configuration
	/// every configuration.
	/// </summary>
	public class ProjectOrFileOrConfigurationPair
	{
		public readonly string ProjectFile;
		public readonly string Configuration;
		public readonly bool ShowAll;

		public ProjectOrFileOrConfigurationPair(string projectFile, string configuration, bool showAll = false)
		{
			ProjectFile = projectFile;
			Configuration = configuration;
			ShowAll = showAll;
		}

		/// <summary>
		/// Messages printed outside any project's build (null scope) show only under "all".
		/// </summary>
		public bool IsInScope(MsBuildLogProjectDeclarationEntry.ProjectScope scope)
		{
			if (ShowAll)
				return true;
			if (scope == null)
				return false;
			if (ProjectFile != null && !string.Equals(ProjectFile, scope.ProjectFile, StringComparison.InvariantCultureIgnoreCase))
				return false;
			return Configuration == null || string.Equals(Configuration, scope.Configuration, StringComparison.InvariantCultureIgnoreCase);
		}
	}
}
