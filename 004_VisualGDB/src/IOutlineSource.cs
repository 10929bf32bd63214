/// <summary>
/// A check parse's report (ParseRequestHandler's outline reporter): the parse result that it
/// reports from.
/// </summary>
public interface IOutlineSource
{
	ISemanticOutline Request { get; }
}
