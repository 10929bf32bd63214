using System.Collections.Generic;
using GardaTec.Terminal;

/// <summary>
/// A project or build subsystem that offers the project's smart terminal more than the
/// directories every project has (ProjectConfiguration.CollectBuildArtifacts): its environments and
/// commands.
/// </summary>
internal interface TerminalArtifactProvider
{
	void AddProjectArtifacts(PathSegments project, List<ProjectLevelSmartTerminalContext.IProjectLevelArtifact> artifacts);
}
