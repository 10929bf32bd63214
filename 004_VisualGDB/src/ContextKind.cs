/// <summary>
/// The dynamic command range of the project tree's menus: the menu item "Add VisualGDB Custom
/// Shortcuts" stands for it, and a node's dynamic command provider, asked for this range, returns
/// the commands shown in its place (the custom shortcuts and debugger setups), or null for none.
/// </summary>
public enum ContextKind
{
	AddCustomShortcuts,
}
