/*
 * Adapts a ProjectHost to ProjectBuildInfo, reading project info and settings from the host on
 * each call and using the host's name as the display name.
 */
using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems;

internal abstract partial class ProjectBuildInfo : IDisposable, IBuildInfoProvider, IProjectInfo
{
	public class ProjectBuildInfoAdapter : ProjectBuildInfo
	{
		readonly ProjectHost m_Host;

		public ProjectBuildInfoAdapter(ProjectHost p, BuildContext t) : base(t)
		{
			m_Host = p;
		}

		protected override IDELevelProjectInfoForBuilding GetProjectInfo()
		{
			// Passes null to the host call and returns its result unchanged.
			return m_Host.GetIDELevelSettingsWithoutReevaluation(null);
		}

		protected override VisualGDBProjectSettings2 GetProjectSettings()
		{
			return m_Host.GlobalSettings;
		}

		public override ProjectHost Owner { get { return m_Host; } }
		/// <summary>
		/// No configuration set is supplied, so callers of this adapter get null here.
		/// </summary>
		public override ConfigurationSet Configuration => null;
		public override string DisplayName => m_Host.Name;
	}
}
