namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// What a drop-down button placed in an editor line opens when it is clicked with the left
	/// button. MenuModel is the kind that opens a context menu.
	/// </summary>
	public abstract class DropDownButtonContent
	{
	}
}
