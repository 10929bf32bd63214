using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB
{
	/// <summary>
	/// One entry of the project's configuration list. An entry with only a Name applies to that
	/// configuration on every platform, one with only a PlatformName to every configuration of that
	/// platform, and one with both to that single combination (fully specialized). Each non-null
	/// field replaces (Override) or extends (Extension) the matching part of the project settings.
	/// </summary>
	public class VisualGDBConfiguration
	{
		public string Name;
		public string PlatformName;

		public ProjectSubsystemSettingsBase ProjectSettingsOverride;
		public BuildSubsystemSettingsBase BuildSettingsOverride;
		public DebugSubsystemSettingsBase DebugSettingsOverride;

		public ProjectSubsystemSettingsExtensionBase ProjectSettingsExtension;
		public BuildSubsystemSettingsExtensionBase BuildSettingsExtension;
		public DebugSubsystemSettingsExtensionBase DebugSettingsExtension;
		public MergeableBuildSubsystemSettingsExtensionBase MergeableBuildSettingsExtension;

		[XmlIgnore]
		public bool IsFullySpecialized => Name != null && PlatformName != null;

		/// <summary>
		/// The components this entry defines. The debug extension counts as part of the debug
		/// settings.
		/// </summary>
		[XmlIgnore]
		public ConfigurationComponents DefinedComponents
		{
			get
			{
				ConfigurationComponents result = 0;
				if (ProjectSettingsOverride != null)
					result |= ConfigurationComponents.VisualGDBProject;
				if (BuildSettingsOverride != null)
					result |= ConfigurationComponents.BuildSettings;
				if (DebugSettingsOverride != null || DebugSettingsExtension != null)
					result |= ConfigurationComponents.DebugSettings;
				if (ProjectSettingsExtension != null)
					result |= ConfigurationComponents.ProjectExtension;
				if (BuildSettingsExtension != null)
					result |= ConfigurationComponents.BuildExtension;
				return result;
			}
		}

		/// <summary>
		/// A copy that shares the settings objects with this one.
		/// </summary>
		public VisualGDBConfiguration ShallowClone() => (VisualGDBConfiguration)MemberwiseClone();
	}
}
