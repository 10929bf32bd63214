using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The state of an editor document at one moment.
/// </summary>
public interface IDocumentSnapshot
{
	SourceRange SelectionRange { get; }
}
