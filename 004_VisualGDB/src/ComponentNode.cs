/// <summary>
/// The node of a component of a WICED project (the library that the build makes from one
/// component folder) with the component's sources, as the ESP-IDF make project shows its own
/// (EspIdfMakeComponentNode).
/// </summary>
internal class ComponentNode : SourceItemNode
{
	public ComponentNode(WicedProject project, ComponentTarget target)
		: base(project, target, true, false)
	{
	}
}
