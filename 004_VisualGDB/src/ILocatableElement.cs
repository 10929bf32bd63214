using ZalmeZa.Editor.Coordinates;

/// <summary>
/// An element of a line that maps an offset inside it to its place in the document.
/// </summary>
public interface ILocatableElement
{
	SourceCoordinates ToSourceCoordinates(int offset);
}
