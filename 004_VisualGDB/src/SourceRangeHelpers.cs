/*
 * Helpers that relate an edit to a source range and shift coordinates that lie past an edit.
 */
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;


public static class SourceRangeHelpers
{
    public static RangeRelation Classify(SourceRange range, ChangeInfo change)
    {
        // A change ending at or beyond the range's exclusive end is checked first and wins over
        // the start test.
        if (change.EndOffset >= range.ExclusiveEnd)
            return RangeRelation.After;
        if (change.StartOffset <= range.InclusiveStart)
            return RangeRelation.Before;
        return RangeRelation.Overlapping;
    }
    public static SourceCoordinates MapCoordinates(SourceCoordinates coords, ChangeInfo change)
    {
        // Coordinates before the change's end stay put. Otherwise their distance from the change
        // start is re-applied from change.After.
        if (change.EndOffset > coords)
            return coords;

        CoordinateDelta l = coords - change.StartOffset;
        return change.After + l;
    }

    public static Lexer2.TokenType ToTokenType(int type)
    {
        return TokenTypeMapper.FromCode(type);
    }

    public enum RangeRelation
    {
        Before,
        After,
        Overlapping,
    }
}
