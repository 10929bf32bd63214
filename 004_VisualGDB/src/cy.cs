/// <summary>
/// An empty element that marks a boundary in a line; a_4 says which side it belongs to (a: the
/// text after it).
/// </summary>
public interface cy : TokenMark
{
	LineElement.a a_4 { get; }
}
