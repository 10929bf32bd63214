using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The entities of one parsed file (ISemanticOutline.Document): the engine's entity export
/// (Document2) read against the text that was parsed, so that an entity can be found by its
/// unique name and its declaration placed in the scope that holds it.
/// </summary>
public class ParsedDocument
{
	readonly Document2 _Document;
	readonly SourceText _Text;

	public ParsedDocument(Document2 document, SourceText text)
	{
		_Document = document;
		_Text = text;
	}

	/// <summary>
	/// The entities by id.
	/// </summary>
	public IReadOnlyDictionary<uint, Document2.EntityEntry> Entities => _Document.a;

	/// <summary>
	/// Where an entity is declared: its kind, the entity whose members hold it (ScopeId,
	/// uint.MaxValue for none: a global or an entity the syntax tree block does not list) and the
	/// range of that scope in the parsed text (SourceRange.Invalid when the range block has none).
	/// IsValid is false for an id that the export does not name.
	/// </summary>
	public struct Declaration
	{
		public bool IsValid;
		public SymbolKind Kind;
		public uint ScopeId;
		public SourceRange ScopeRange;
	}

	public Declaration GetDeclaration(uint id)
	{
		var result = new Declaration { ScopeId = uint.MaxValue, ScopeRange = SourceRange.Invalid };
		if (!_Document.a.ContainsKey(id))
			return result;

		result.IsValid = true;
		result.Kind = _Document.x(id).b;
		if (_Document.d1 != null)
			foreach (var details in _Document.d1.b.Values)
				if (details.c != null && System.Array.Exists(details.c, m => m.e == id))
				{
					result.ScopeId = details.e;
					break;
				}

		if (result.ScopeId != uint.MaxValue && _Document.t != null)
			foreach (var range in _Document.t.Ranges)
				if (range.Address == result.ScopeId)
				{
					result.ScopeRange = new SourceRange(ToCoordinates(range.StartOffset), ToCoordinates(range.EndOffset + 1));
					break;
				}
		return result;
	}

	/// <summary>
	/// The line and column of a byte offset of the parsed text.
	/// </summary>
	SourceCoordinates ToCoordinates(int byteOffset)
	{
		int offset = _Text.ToCharOffset(byteOffset);
		int line = 0;
		for (int i = 0; i < offset && i < _Text.Text.Length; i++)
			if (_Text.Text[i] == '\n')
				line++;
		return new SourceCoordinates(line, offset - _Text.GetLineOffset(line));
	}
}
