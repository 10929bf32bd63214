/*
 * Extension methods that map a SourceRange through a CoordinateConverter by converting its
 * inclusive start and exclusive end one at a time, then building a new range from the two results.
 */
using ZalmeZa.Editor.Coordinates;

public static class SourceRangeExtensions2
{
    public static SourceRange ConvertRangeOrInvalid(this CoordinateConverter converter, SourceRange range, bool combineToSameLine = true, SnapSupport.MappingMode mode = SnapSupport.MappingMode.Default)
    {
        SourceCoordinates start = range.InclusiveStart;
        SourceCoordinates end = range.ExclusiveEnd;
        // Because of the short-circuit, the end is not tried once the start fails, and either
        // failure returns SourceRange.Invalid instead of a half-converted range.
        if (!converter.TryConvertCoordinate(ref start, combineToSameLine, mode) || !converter.TryConvertCoordinate(ref end, combineToSameLine, mode))
        {
            return SourceRange.Invalid;
        }
        return new SourceRange(start, end);
    }
    public static SourceRange ConvertRange(this CoordinateConverter converter, SourceRange range, SnapSupport.MappingMode mode, bool combineToSameLine = true, bool relaxedMatch = false)
    {
        SourceCoordinates start = range.InclusiveStart;
        SourceCoordinates end = range.ExclusiveEnd;
        // Unlike ConvertRangeOrInvalid, this checks for no failure and uses each converted
        // endpoint as returned.
        SourceCoordinates convertedStart = converter.ConvertCoordinate(start, mode, combineToSameLine, relaxedMatch);
        SourceCoordinates convertedEnd = converter.ConvertCoordinate(end, mode, combineToSameLine, relaxedMatch);
        return new SourceRange(convertedStart, convertedEnd);
    }
}
