using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Carries positions from one version of a file's text to another.
/// </summary>
public interface CoordinateConverter
{
	/// <summary>
	/// False, with the position left as it was, when the position cannot be carried over.
	/// </summary>
	bool TryConvertCoordinate(ref SourceCoordinates coordinates, bool combineToSameLine, SnapSupport.MappingMode mode);

	/// <summary>
	/// SourceCoordinates.Invalid when the position cannot be carried over; relaxedMatch snaps a
	/// position inside changed lines to their start even in Exact mode.
	/// </summary>
	SourceCoordinates ConvertCoordinate(SourceCoordinates coordinates, SnapSupport.MappingMode mode, bool combineToSameLine, bool relaxedMatch);
}
