/// <summary>
/// The backgrounds that the changeset review draws in the editor (ColorTable gives their brushes).
/// </summary>
public enum MarkerKind
{
	/// <summary>
	/// Whole lines that the AI added.
	/// </summary>
	AddedLinesBackground,
	/// <summary>
	/// Characters that the AI put in place of others.
	/// </summary>
	ModifiedTextBackground,
	/// <summary>
	/// Characters that the AI inserted.
	/// </summary>
	InsertedTextBackground,
	/// <summary>
	/// The removed text that the review shows under a changed line.
	/// </summary>
	DeletedTextBackground,
}
