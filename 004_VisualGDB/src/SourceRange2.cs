/*
 * Holds four source positions that all start as Invalid; Contains tests whether a position lies
 * between Start and End, with both ends included.
 */
using ZalmeZa.Editor.Coordinates;
using System.Windows;

public class SourceRange2
{
    public SourceCoordinates Start = SourceCoordinates.Invalid;
    public SourceCoordinates End = SourceCoordinates.Invalid;
    public SourceCoordinates Anchor = SourceCoordinates.Invalid;
    public SourceCoordinates Cursor = SourceCoordinates.Invalid;

    public bool Contains(SourceCoordinates c)
    {
        return c >= Start && c <= End;
    }
}
