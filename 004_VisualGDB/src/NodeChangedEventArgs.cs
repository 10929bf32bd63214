/*
 * Event argument types that tell expansion changes apart from children-list changes.
 */
using System;

public class NodeChangedEventArgs : EventArgs
{
	public class ExpandedChangedEventArgs : NodeChangedEventArgs
	{
	}

	public class ChildrenChangedEventArgs : NodeChangedEventArgs
	{
	}
}
