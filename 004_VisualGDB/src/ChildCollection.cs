using System;

/// <summary>
/// The children of a <see cref="DataNode"/>. ChildrenChanged is raised each time the set of
/// children is updated, first with preliminary notifications while they are still being fetched.
/// </summary>
public interface ChildCollection
{
	/// <summary>
	/// Null until the children have been fetched.
	/// </summary>
	DataNode[] Children { get; }

	event EventHandler<ChildrenChangedArgs> ChildrenChanged;
}
