namespace GardaTec.Abstractions
{
	/// <summary>
	/// An item dragged from an outline or a file list that a drop target can take as a scope.
	/// </summary>
	public interface IDraggableItemProducingOutlineScope
	{
		OutlineScope ProduceScope();
	}
}
