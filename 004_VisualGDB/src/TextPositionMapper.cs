using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Maps between absolute character offsets and line/column pairs by walking the buffer's lines
/// under its access lock.
/// </summary>
public class TextPositionMapper
{
    private readonly TextBuffer repository;

    public TextPositionMapper(TextBuffer repository)
    {
        this.repository = repository;
    }

    /// <summary>
    /// Converts a character offset in the current document (relative to its beginning) to a line/char coordinates
    /// </summary>
    /// <param name="documentOffset">Character offset (0 is the beginning of the first character)</param>
    /// <returns>Coordinates (line followed by characters of the line)</returns>
    public SourceCoordinates ToCoordinates(int documentOffset)
    {
        int len = 0;

        lock (repository.TextLock)
        {
            // Offsets are summed from each line's own text length, so any line terminators count
            // only insofar as a line's Text includes them.
            for (int i = 0, n = repository.NumberOfLines; i < n; i++)
            {
                TextLine line = repository.GetLine(i);
                string lineText = line.Text;
                // A null line text ends the walk early, and the lookup then falls through to the
                // not-found result.
                if (lineText == null)
                    break;

                // The test is strictly greater, so an offset equal to the total length maps to
                // Invalid. With lines of length 3 and 4, offset 5 gives line 1, char 2.
                if (len + lineText.Length > documentOffset)
                    return new SourceCoordinates(i, documentOffset - len);

                len += lineText.Length;
            }
        }

        return SourceCoordinates.Invalid;
    }

    /// <summary>
    /// Converts a line/char coordinates coordinates to a character offset in the current document (relative to its beginning)
    /// </summary>
    /// <param name="coordinates">Coordinates (line followed by characters of the line)</param>
    /// <returns>Character offset (0 is the beginning of the first character)</returns>
    public int ToOffset(SourceCoordinates coordinates)
    {
        int len = 0;

        lock (repository.TextLock)
        {
            for (int i = 0, n = repository.NumberOfLines; i < n; i++)
            {
                TextLine line = repository.GetLine(i);
                string lineText = line.Text;
                if (lineText == null)
                    break;

                // CharOffset is added without checking it against the line length, so a column
                // past the end still yields an offset.
                if (i == coordinates.Line)
                    return len + coordinates.CharOffset;

                len += lineText.Length;
            }
        }

        // Returned when the line index is beyond the buffer or a null line was reached.
        return -1;
    }
}
