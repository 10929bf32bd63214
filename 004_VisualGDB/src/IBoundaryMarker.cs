/// <summary>
/// An empty element that marks a boundary in a line; Side says which side it belongs to (a: the
/// text after it).
/// </summary>
public interface IBoundaryMarker : TokenMark
{
	LineElement.a Side { get; }
}
