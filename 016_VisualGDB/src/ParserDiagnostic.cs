using ZalmeZa.Editor.Coordinates;

/// <summary>
/// A task comment that a check parse found in a file (a TODO-style comment): where it starts and
/// its text. The language service lists them in the IDE's task list.
/// </summary>
public struct ParserDiagnostic
{
    public SourceCoordinates Line;
    public string Description;
}
