/// <summary>
/// The dynamic item ranges of the package's command table: a dynamic command takes the ids from
/// its own up to the next fixed id (ProjectScopedCommands ends where cmdidManageSourceCache
/// starts, CustomShortcuts where AllCustomShortcuts starts, and so on), 258 ids for each.
/// </summary>
internal static class CommandRangeHelper
{
	const int DynamicRangeSize = 258;

	/// <summary>
	/// The number of ids in the range that starts at the command, or null for a command without a
	/// dynamic range.
	/// </summary>
	public static int? GetItemCount(CommandGroup id)
	{
		switch (id)
		{
			case CommandGroup.ProjectScopedCommands:
			case CommandGroup.CustomShortcuts:
			case CommandGroup.AllCustomShortcuts:
			case CommandGroup.ProjectCommands:
				return DynamicRangeSize;
			default:
				return null;
		}
	}

	/// <summary>
	/// The same for any command enum: the project tree's dynamic commands take the ids after
	/// CommandId.DynamicCommandBase, one range of the same size.
	/// </summary>
	public static int? GetItemCount(object command)
	{
		if (command is CommandGroup group)
			return GetItemCount(group);
		if (command is CommandId id && id == CommandId.DynamicCommandBase)
			return DynamicRangeSize;
		return null;
	}
}
