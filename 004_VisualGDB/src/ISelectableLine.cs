/// <summary>
/// A line of a view that can become the view's anchor: the view lists its lines from it.
/// </summary>
public interface ISelectableLine
{
	void Select();
}
