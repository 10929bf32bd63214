using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The span of a document that the editor marks for a code action (the name up to the end of the
/// declaration for a missing implementation); a default value marks nothing.
/// </summary>
public struct ActionError
{
	public SourceRange Range;
}
