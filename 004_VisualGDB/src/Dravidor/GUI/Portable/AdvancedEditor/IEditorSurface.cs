namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// Marks a control that draws an editor document's lines.
	/// </summary>
	public interface IEditorSurface
	{
	}
}
