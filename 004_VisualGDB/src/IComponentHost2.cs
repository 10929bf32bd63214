using System.Windows;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// One project property page: its control, and the import and export of the settings object it
/// edits. The edit model subscribes to SettingsChanged to enable Apply.
/// </summary>
interface IComponentHost2
{
	PropertyPageAutoSizeMode AutoSizeMode { get; }
	UIElement WPFControl { get; }
	event SettingsChangedHandler SettingsChanged;
	void ImportSettings(object settingsObject, object pendingChanges);
	void ExportSettings(object settingsObject, BuildEventArgs ectx);
	/// <summary>
	/// Returns false when the page cannot follow the new context and has to be created again.
	/// </summary>
	bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry route);
}
