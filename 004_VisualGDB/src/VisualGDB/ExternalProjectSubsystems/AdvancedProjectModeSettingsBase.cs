using System;

namespace VisualGDB.ExternalProjectSubsystems
{
	/// <summary>
	/// Settings that every advanced (SDK-driven) project mode stores in its project file: the
	/// project's GUID, how the project tree groups sources and its source-control binding.
	/// </summary>
	public abstract class AdvancedProjectModeSettingsBase
	{
		public Guid ProjectGUID;
		public bool GroupSourcesByPaths;
		public bool GroupSourcesByTypes;
		public VisualGDB.Backend.Subsystems.Build.CMake.SccInformation SourceControl;
	}
}
