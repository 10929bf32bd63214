using System;

/// <summary>
/// Raised by <see cref="DataNode.Changed"/>. IsDirect is true when the node's own value changed,
/// and false when the notification only passes on a change of one of its children.
/// </summary>
public class ValueChangedArgs : EventArgs
{
	public readonly bool IsDirect;

	public ValueChangedArgs(bool isDirect)
	{
		IsDirect = isDirect;
	}
}
