/*
 * Two build sources behind one base type: one built directly from an IDE project, the other from
 * an IDE configuration. Each supplies its own build info, project settings and name through
 * overrides. The project-based source reports no configuration, and the configuration-based one
 * reports no project.
 */
using System;
using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems;

internal abstract partial class ProjectSourceBase : IDisposable, IBuildSource, IProjectSourceInfo
{
	public partial class DirectProjectSource : ProjectSourceBase
	{
		public DirectProjectSource(IDEProject project, BuildSession session)
			: base(session)
		{
			this.project = project;
		}

		protected override IDELevelProjectInfoForBuilding GetBuildProjectInfo()
		{
			return ProjectInfoFactory.CreateForBuilding(project, false);
		}

		protected override VisualGDBProjectSettings2 GetProjectSettings()
		{
			ProjectSettingsFileInfo projectSettingsFileInfo = project.GetSettingsFileInfo(null);
			// With no settings file path, or a path that does not exist, null is returned instead
			// of loading settings.
			if (projectSettingsFileInfo.SettingsFile == null || !File.Exists(projectSettingsFileInfo.SettingsFile))
			{
				return null;
			}
			return ProjectSettingsLoader.Load(projectSettingsFileInfo);
		}

		public override IDEConfiguration Configuration => null;

		public override IDEProject Project => project;

		public override string Name => project.Name;
	}

	public partial class ConfigurationProjectSource : ProjectSourceBase
	{
		public ConfigurationProjectSource(IDEConfiguration configuration, BuildSession session)
			: base(session)
		{
			this.configuration = configuration;
		}

		protected override IDELevelProjectInfoForBuilding GetBuildProjectInfo()
		{
			// Both build info and settings come straight from the configuration object.
			return configuration.GetProjectInfoForBuilding(null);
		}

		protected override VisualGDBProjectSettings2 GetProjectSettings()
		{
			return configuration.ProjectSettings;
		}

		public override IDEConfiguration Configuration => configuration;

		public override IDEProject Project => null;

		public override string Name => configuration.Name;
	}
}
