/// <summary>
/// The settings that a project keeps in its own XML settings file beside the configurations
/// (SettingsStore2.GetXMLSettings); handed to the project subsystem when the build settings of a
/// configuration change (BspContext.OnBuildSettingsChanged).
/// </summary>
public class VisualGDBPropertySheet
{
}
