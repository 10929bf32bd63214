/// <summary>
/// The state of a file's text in an open editor: the same as on disk, edited and not saved, or
/// saved since it was last read.
/// </summary>
public enum DocumentState
{
	Unmodified,
	Modified,
	Saved,
}
