namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// A layer of the editor that line element presenters are placed on (the text itself, the
	/// highlight layers, the layer of interactive controls, a side bar).
	/// </summary>
	public interface ILineRelatedElementDestination
	{
	}
}
