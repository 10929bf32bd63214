namespace VisualGDB.GUI.Portable
{
	/// <summary>
	/// A configuration editor shown inside another screen instead of its own window: the screen
	/// places the control, and Validate returns what applies the edits once the screen is accepted.
	/// </summary>
	public interface IConfigurationEditor
	{
		object CreateControl();
		IConfigApplier Validate();
	}
}
