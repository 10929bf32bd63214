internal static partial class MenuCatalog
{
	/// <summary>
	/// One entry of a menu: a captioned command (Text, with '_' before the access key), or a
	/// submenu or top-level list when Children is set. Command is a boxed value of one of the
	/// command enums (CommandId, KernelCommand, ProjectTreeCommand, ContextKind, ContextCommandId);
	/// the tree node that owns the menu receives it back through ICommandHandler.ExecuteCommand.
	/// </summary>
	public class MenuItem
	{
		public string Text;
		public string IconPath;
		public object Command;
		public MenuItem[] Children;
	}
}
