namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// Marks a control that hosts an editor document.
	/// </summary>
	public interface IEditorHost3
	{
	}
}
