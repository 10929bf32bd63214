namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// A property page that asks the project properties for what its settings cannot express: a
	/// change of the project itself (OneWayTransformRequested, made at once and not undone when the
	/// properties are cancelled), or closing the properties to run a project action.
	/// </summary>
	interface IProjectChangeRequester
	{
		event OneWayTransformHandler OneWayTransformRequested;
		event CloseAndRunHandler RequestCloseWindowAndRunProjectAction;
	}
}
