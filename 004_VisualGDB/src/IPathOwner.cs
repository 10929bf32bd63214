/// <summary>
/// The owner of a tree file node (FileNode.Owner) that can say whether the node's name is already
/// a full path on this computer (a file linked from outside the project), which the node then
/// takes as it is instead of resolving it against the project.
/// </summary>
internal interface IPathOwner
{
	bool IsAbsolute(IIdentifiable file);
}
