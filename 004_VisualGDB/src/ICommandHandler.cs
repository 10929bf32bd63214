/// <summary>
/// The commands of a project-tree node. CommandGroupId names the node's context menu (an enum
/// value that MenuCatalog.GetMenuFor turns into menu items, or null for none); each chosen item's
/// Command comes back through ExecuteCommand. QueryCommandState returns false to disable a
/// command, or null to leave it to the default handling.
/// </summary>
public interface ICommandHandler
{
	object CommandGroupId { get; }
	void ExecuteCommand(ICommandSource source, object command);
	bool? QueryCommandState(object command);
}
