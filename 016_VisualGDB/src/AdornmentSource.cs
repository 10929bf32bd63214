using ZalmeZa.Editor.Coordinates;

/// <summary>
/// An adornment placed between source lines (OverLineTagSpan): where it stands and the height it
/// takes; its element comes from its IAdornmentElementFactory.
/// </summary>
public interface AdornmentSource : IAdornmentElementFactory
{
	SourceCoordinates GetSourceCoordinates();

	double GetHeight();
}
