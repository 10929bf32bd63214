/// <summary>
/// A node's command handler that also fills a dynamic command range of the IDE's menus: given the
/// first command of the range, it returns the commands that stand at the following ids (each
/// shown under its ToString()), or null when it has none for that range.
/// </summary>
internal interface DynamicCommandProvider
{
	DynamicCommandItem[] GetCommands(object firstCommand);
}
