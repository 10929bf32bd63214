using System.Collections.Generic;
using VisualGDB.Backend.Subsystems.Project;

/// <summary>
/// The settings that a project keeps in its own XML settings file beside the configurations
/// (SettingsStore2.GetXMLSettings); handed to the project subsystem when the build settings of a
/// configuration change (BspContext.OnBuildSettingsChanged).
/// </summary>
public class VisualGDBPropertySheet
{
	/// <summary>
	/// The directories that the project keeps in sync with its hosts (WindowsProjectSubsystem.ApplyState).
	/// </summary>
	public List<SynchronizedDirectory> SynchronizedDirectories;
}
