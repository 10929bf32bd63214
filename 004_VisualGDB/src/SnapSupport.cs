/// <summary>
/// Carrying positions between two versions of a file's text (an outline made from an older text,
/// a caret in the newer one).
/// </summary>
public static class SnapSupport
{
	/// <summary>
	/// How a coordinate converter maps a position (the callers name these three).
	/// </summary>
	public enum MappingMode
	{
		Default,
		Exact,
		TranslateOldCoordinates,
	}
}
