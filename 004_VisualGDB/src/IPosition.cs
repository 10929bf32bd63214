/// <summary>
/// A place that a go-to command or a code jump can lead to (DocumentLocations): a position in a
/// document, or something that resolves to one.
/// </summary>
public interface IPosition
{
}
