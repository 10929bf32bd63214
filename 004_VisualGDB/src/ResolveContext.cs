using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The entity whose range holds a position of an open file, as the engine's entity export of the
/// file (Document2) resolves it: the innermost range, the kind the entity is declared as, its entry
/// with its names, and the file's text, which maps the export's byte offsets to editor coordinates.
/// CreateImplementationAction.TryCreate gets one from EditorContext.FindActionAt.
/// </summary>
public class ResolveContext
{
	public readonly Document2.EntityIndex.EntityRange Range;
	public readonly SymbolKind Kind;
	public readonly Document2.EntityEntry Entity;

	readonly SourceText _Text;
	readonly ISourceDocument _Document;

	ResolveContext(Document2.EntityIndex.EntityRange range, SymbolKind kind, Document2.EntityEntry entity, SourceText text, ISourceDocument document)
	{
		Range = range;
		Kind = kind;
		Entity = entity;
		_Text = text;
		_Document = document;
	}

	/// <summary>
	/// The editor coordinates of a byte offset of the export.
	/// </summary>
	public SourceCoordinates ToCoordinates(int byteOffset)
	{
		return _Document.GetCoordinates(_Text.ToCharOffset(byteOffset));
	}

	/// <summary>
	/// The entity at a position; null when no entity range holds it (an empty range) or the export
	/// names no entity for the range.
	/// </summary>
	public static ResolveContext Resolve(Document2 data, SourceText text, ISourceDocument document, SourceCoordinates position)
	{
		if (data == null || text == null)
			return null;

		Document2.EntityIndex.EntityRange range = data.FindRange(text.ToByteOffset(document.GetPositionOf(position)));
		if (range.EndOffset == range.StartOffset)
			return null;

		Document2.EntityEntry entry;
		if (!data.a.TryGetValue(range.Address, out entry))
			return null;

		return new ResolveContext(range, data.x(range.Address).b, entry, text, document);
	}
}
