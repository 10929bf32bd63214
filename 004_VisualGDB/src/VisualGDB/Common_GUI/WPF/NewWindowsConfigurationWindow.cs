using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Adds a configuration that builds and runs the project on this computer (New Windows
	/// Configuration).
	/// </summary>
	internal class NewWindowsConfigurationWindow : NewConfigurationWindowBase
	{
		public NewWindowsConfigurationWindow()
			: base("New Windows Configuration")
		{
		}

		protected override string KindSuffix => "Windows";

		protected override ProjectSubsystemSettingsBase CreateProjectSettings(PathSegments context) => new WindowsProjectSubsystemSettings();
	}
}
