using System;

/// <summary>
/// One node of a value tree (a watch entry, one of its children, a recorded value): its name, its
/// full expression, its current value and its children. The fields it fetches are the ones that
/// its viewers ask for through RequestedFields; Changed is raised when its value is updated.
/// </summary>
public interface DataNode
{
	string Name { get; }

	/// <summary>
	/// The expression that evaluates to this node, or null when it has none.
	/// </summary>
	string FullName { get; }

	/// <summary>
	/// The type of the expression, or null when it is not known.
	/// </summary>
	string Type { get; }

	/// <summary>
	/// Null until the value has been fetched.
	/// </summary>
	DataValue Value { get; }

	/// <summary>
	/// Null when the node cannot have children.
	/// </summary>
	ChildCollection Children { get; }

	RequestFlags RequestedFields { get; set; }

	event EventHandler<ValueChangedArgs> Changed;
}
