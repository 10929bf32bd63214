/// <summary>
/// Empty space in a line of an editor view, Width spaces wide (one when not given).
/// </summary>
public interface SpaceElement : LineElement
{
	int? Width { get; }
}
