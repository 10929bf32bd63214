namespace VisualGDB.Backend.Subsystems.Settings
{
	/// <summary>
	/// What a debug session is customized with when it starts (IDebugCustomizationService.ApplySettings);
	/// the command-line program starts its sessions with the defaults.
	/// </summary>
	public class DebugCustomizationSettings
	{
	}
}
