using System.Collections.Generic;

/// <summary>
/// A project-tree node that can be dragged; Data is the model object it stands for (a target, a
/// source file, a BSP group...), which the drop target moves or copies.
/// </summary>
public interface DragItem
{
	object Data { get; }

	/// <summary>
	/// The drop effects this node allows when dragged together with the nodes already collected
	/// (None stops the drag).
	/// </summary>
	ModifierKeys2 GetAllowedEffects(IEnumerable<DragItem> items);
}
