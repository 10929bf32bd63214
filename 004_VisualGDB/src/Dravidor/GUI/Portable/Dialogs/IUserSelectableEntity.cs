namespace Dravidor.GUI.Portable.Dialogs
{
	/// <summary>
	/// An item that ListBasedSelectionDialog offers to the user; the list shows each item as its
	/// text (ToString).
	/// </summary>
	public interface IUserSelectableEntity
	{
	}
}
