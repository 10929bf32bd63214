/// <summary>
/// What a buffer edit of a change set changes (ChangeSet.GetChanges): text, whose line endings the
/// editor adapts to the file's, or only white space inside a line.
/// </summary>
public enum ModificationKind
{
	Text,
	Whitespace,
}
