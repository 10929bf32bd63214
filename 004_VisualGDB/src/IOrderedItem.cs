/// <summary>
/// An item that the tree orders by the line of the file it is defined at.
/// </summary>
public interface IOrderedItem
{
	int? Line { get; }
}
