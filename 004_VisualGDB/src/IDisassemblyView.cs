using ZalmeZa.Editor.Coordinates;

/// <summary>
/// An editor view whose positions map to places in a document: a position to its source
/// coordinates and back, and a locator that finds the same column on another line.
/// </summary>
public interface IDisassemblyView
{
	ILocator CreateResolver(CharPosition position);

	SourceCoordinates GetSourceCoordinates(CharPosition position);

	CharPosition GetPosition(SourceCoordinates coordinates);
}
