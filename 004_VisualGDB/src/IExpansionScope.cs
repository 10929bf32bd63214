using System;

/// <summary>
/// Keeps the nodes it tracks expanded until it is disposed.
/// </summary>
public interface IExpansionScope : IDisposable
{
	void TrackNode(ExpandableNode node);
	bool IsTrackingNode(ExpandableNode node);
}
