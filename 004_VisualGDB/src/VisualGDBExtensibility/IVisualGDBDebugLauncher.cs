namespace VisualGDBExtensibility
{
	/// <summary>
	/// Handed to a custom shortcut of a project extension (IVisualGDBCustomShortcut.Execute), so
	/// that the shortcut can start a debug session with the project settings it made.
	/// </summary>
	public interface IVisualGDBDebugLauncher
	{
		/// <summary>
		/// The settings are a project settings object (VisualGDB.VisualGDBProjectSettings2); other
		/// objects are refused.
		/// </summary>
		void LaunchDebugSession(object settings);
	}
}
