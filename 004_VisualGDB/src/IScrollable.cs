/// <summary>
/// Where an editor view is scrolled to: the first line it shows and the scroll position.
/// </summary>
public interface IScrollable
{
	IInstructionNode FirstVisibleLine { get; }

	bool IsAtStart { get; }

	double Position { get; set; }
}
