namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// The screen that shows a project properties edit model (ProjectPropertiesControl3): it can
	/// hand out a project context only while it holds a model.
	/// </summary>
	interface IProjectPropertiesHost
	{
		bool CanCreateProjectContext { get; }
	}
}
