/// <summary>
/// What a project tree node shows in the property grid when it is selected.
/// </summary>
public abstract class BrowseNode
{
}
