/// <summary>
/// A symbol that the code-sense engine found in a file, with the range it spans: the engine's
/// range record (byte offsets), its entry (names) and its declaration (kind), and the range
/// translated to line/column coordinates (RangeTranslation). IsOverride marks a method that
/// overrides a base class method; Declaration names it and gives the text shown when its body is
/// folded.
/// </summary>
public class Entity : SourceRange2
{
	public bool IsOverride;
	public DeclarationInfo Declaration;

	public readonly Document2.EntityIndex.EntityRange Range;
	public readonly Document2.EntityEntry Entry;
	public readonly Document2.EntityDeclaration Info;

	public Entity(Document2 document, Document2.EntityIndex.EntityRange range)
	{
		Range = range;
		Entry = document.w(range.Address);
		Info = document.x(range.Address);
	}

	public SymbolKind Kind => Info.b;

	/// <summary>
	/// The qualified name.
	/// </summary>
	public string Name => Entry.h;

	/// <summary>
	/// Where the entity starts in the file.
	/// </summary>
	public ZalmeZa.Editor.Coordinates.SourceCoordinates Location => Start;

	public class DeclarationInfo
	{
		public Localizer Symbol;
		public string FoldedText;
	}
}
