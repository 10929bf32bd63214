using System;

/// <summary>
/// A view that shows an outline's nodes as rows: the outline holds the view's updates while it
/// swaps its nodes, then tells it that the nodes changed.
/// </summary>
public interface IRowUpdateHost
{
	/// <summary>
	/// Rows are not rebuilt until the returned scope is disposed.
	/// </summary>
	IDisposable HoldRowUpdating();

	void OnNodesChanged();
}
