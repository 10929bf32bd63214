using System.Collections.Generic;
using ZalmeZa.Commands;
using ZalmeZa.Documents;

namespace GardaTec.Terminal
{
	/// <summary>
	/// What a project offers its smart terminal: the directories, environments and commands that the
	/// project's subsystems list (ProjectConfiguration.CollectBuildArtifacts and the subsystems'
	/// AddProjectArtifacts).
	/// </summary>
	public class ProjectLevelSmartTerminalContext
	{
		public enum BuildArtifactIcon
		{
			Build,
			SourceCode,
			HardDrive,
			Linux,
			Windows,
		}

		public interface IProjectLevelArtifact
		{
			string Name { get; }
			BuildArtifactIcon Icon { get; }
		}

		/// <summary>
		/// A directory of the project (build, source, deployment...) on the machine that holds it.
		/// </summary>
		public class NamedDirectory : IProjectLevelArtifact
		{
			public string Name { get; set; }
			public BuildArtifactIcon Icon { get; set; }
			public DocumentPath Path;
		}

		/// <summary>
		/// An environment (such as the build environment) that a terminal can be opened in.
		/// </summary>
		public class NamedEnvironmentWithIcon : ModifiedEnvirionment, IProjectLevelArtifact
		{
			public string Name { get; set; }
			public BuildArtifactIcon Icon { get; set; }
		}

		/// <summary>
		/// A command line (such as the configure or build step) run in Directory with Environment.
		/// </summary>
		public class NamedCommand : IProjectLevelArtifact
		{
			public string Name { get; set; }
			public BuildArtifactIcon Icon { get; set; }
			public string CommandLine;
			public DocumentPath Directory;
			public ModifiedEnvirionment Environment;
		}

		public readonly List<IProjectLevelArtifact> Artifacts;

		/// <summary>
		/// The project's shared terminal settings, as its settings file holds them.
		/// </summary>
		public ProjectSmartTerminalSettings Settings;

		/// <summary>
		/// The user's own terminal preferences for the project, as its .user preferences hold them.
		/// </summary>
		public LocalSmartTerminalPreferences LocalPreferences;

		public ProjectLevelSmartTerminalContext(List<IProjectLevelArtifact> artifacts)
		{
			Artifacts = artifacts ?? new List<IProjectLevelArtifact>();
		}
	}
}
