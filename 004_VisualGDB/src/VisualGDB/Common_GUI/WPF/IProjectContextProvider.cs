namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Registered in a screen's resources under "DravidorProjectContextProvider" (ProjectSettings.ContextProviderName)
	/// so that the editors inside it find the project configuration being edited
	/// (ProjectConfiguration.FindProjectContext).
	/// </summary>
	interface IProjectContextProvider
	{
		/// <summary>
		/// Null when no configuration is being edited.
		/// </summary>
		ProjectConfiguration GetMostRecentProjectContext();
	}
}
