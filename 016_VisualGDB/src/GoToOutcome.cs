using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Where a go-to request leads: the file to open, the range to select in it and, when known, the
/// text of the line that holds it (the peek window shows it as the label). A default value, with
/// no file, means that nothing was found.
/// </summary>
public struct GoToOutcome
{
    public readonly string DestinationFile;
    public readonly SourceRange Location;
    public readonly string ContextLine;

    public GoToOutcome(string destinationFile, SourceRange location, string contextLine)
    {
        DestinationFile = destinationFile;
        Location = location;
        ContextLine = contextLine;
    }
}
