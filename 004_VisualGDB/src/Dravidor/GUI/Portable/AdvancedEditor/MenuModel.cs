namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// A menu shown as a WPF context menu (DynamicContextMenuItem.WrapMenu): one menu item per
	/// node, a node with children becomes a submenu.
	/// </summary>
	public class MenuModel : DropDownButtonContent
	{
		public ITreeNode2[] Items { get; }

		public MenuModel(ITreeNode2[] items)
		{
			Items = items;
		}
	}
}
