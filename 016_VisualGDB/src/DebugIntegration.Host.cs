/// <summary>
/// The IDE windows and settings that the debug session handler and the quick info provider reach
/// through the add-in's DebugIntegration.
/// </summary>
internal partial class DebugIntegration
{
	readonly GeneralEditorSettings generalSettings = new GeneralEditorSettings();

	/// <summary>
	/// The IDE's Call Stack window of the package, when it was made; null before.
	/// </summary>
	public object GetCallStackWindow() => package.FindToolWindow(typeof(DebugStackWindow), 0, false);

	public GeneralEditorSettings GetGeneralSettings() => generalSettings;
}
