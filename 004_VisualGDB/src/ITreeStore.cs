using System;
using System.Collections.Generic;

/// <summary>
/// A tree model as a view reads it: its root nodes, and a notice after each refresh (nodes added,
/// removed, expanded or filtered).
/// </summary>
public interface ITreeStore
{
	IEnumerable<ITreeItem> RootItems { get; }

	event EventHandler Refreshed;
}
