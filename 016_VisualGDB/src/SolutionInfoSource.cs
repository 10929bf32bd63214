using System;
using System.Collections.Generic;

/// <summary>
/// The solution open in the IDE (DebugIntegration.SolutionInfo): its projects, its configurations
/// and its build.
/// </summary>
internal interface SolutionInfoSource
{
	/// <summary>
	/// The loaded projects of the solution, without those that the active configuration does not
	/// build when skipProjectsExcludedFromBuild is set.
	/// </summary>
	IEnumerable<IProjectInfo> EnumerateProjects(bool skipProjectsExcludedFromBuild = false);

	string SolutionDirectory { get; }

	string SolutionPath { get; }

	ConfigurationIdentifier[] Configurations { get; }

	/// <summary>
	/// The solution configuration of that name and platform; null when there is none.
	/// </summary>
	SolutionConfigItem FindConfiguration(ConfigurationIdentifier key);

	/// <summary>
	/// Applies the solution configuration to the project; changed tells whether the solution had
	/// to be changed.
	/// </summary>
	void ConfigureProject(ConfigurationIdentifier key, IProjectInfo project, bool flag, out bool changed);

	void ActivateConfiguration(string platform, IEnumerable<string> configurations, bool activate);

	/// <summary>
	/// The project model of the project kept in that file; null when the solution has none.
	/// </summary>
	CMakeProjectModel FindProject(string path);

	/// <summary>
	/// Starts the build of the solution; onBuildFinished runs when it ends.
	/// </summary>
	void BuildSolution(Action onBuildFinished);

	/// <summary>
	/// Changes the projects of the solution (the four lists) and reopens it.
	/// </summary>
	bool CheckProjects(string[] first, string[] second, string[] third, string[] fourth);
}
