/// <summary>
/// Asks the guidelines editor to select a guideline node, or to start a new guideline when no
/// node is given and CreateNew is set.
/// </summary>
public class GuidelineSelection
{
	public readonly object Node;
	public readonly bool CreateNew;

	public GuidelineSelection(object node, bool createNew)
	{
		Node = node;
		CreateNew = createNew;
	}
}
