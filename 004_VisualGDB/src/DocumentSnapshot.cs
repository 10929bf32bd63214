/*
 * Holds one document's path, text, coordinates, offset, scope token, label and backend provider as
 * read-only fields, each set once by the constructor.
 */
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

public struct DocumentSnapshot
{
	public readonly DocumentPath DocumentPath;
	public readonly string Text;
	public readonly SourceCoordinates Coordinates;
	public readonly SyntaxSessions.ScanToken Scope;
	public readonly string Label;
	public readonly int Offset;
	public readonly IBackendInfo Provider;

	/// <summary>
	/// Offset comes before scope here, unlike the field order, so positional arguments must follow
	/// this sequence.
	/// </summary>
	public DocumentSnapshot(DocumentPath path, string text, SourceCoordinates coordinates,
		int offset, SyntaxSessions.ScanToken scope, string label, IBackendInfo provider)
	{
		DocumentPath = path; Text = text; Coordinates = coordinates; Offset = offset; Scope = scope; Label = label;
		Provider = provider;
	}
}
