using System;

/// <summary>
/// Why a filter result includes a node.
/// </summary>
[Flags]
public enum MatchReason
{
	NotMatched = 0,
	NodesMatched = 1,
	DescendantNodesMatched = 2,
	ExpandableDescendantNodesMatched = 4,
}
