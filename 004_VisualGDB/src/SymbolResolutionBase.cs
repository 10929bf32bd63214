using System.Collections.Generic;
using ZalmeZa.Documents;
using ZalmeZa.Parsing;
using ZalmeZa.Parsing.SemanticOutline;

/// <summary>
/// One symbol that the AI assistant asks the code model to find (ErrorSetProvider.ResolveSymbols,
/// for the prompt's @-symbol references): the symbol's canonical ID in its language, and the places
/// where the code model found it, which the code model adds to Results.
/// </summary>
public abstract class SymbolResolutionBase
{
	public readonly LanguageRegistry Language;

	/// <summary>
	/// The language that the symbol belongs to, as the code model names it.
	/// </summary>
	public readonly string LanguageID;

	public readonly CanonicalSymbolID CanonicalId;

	/// <summary>
	/// The file that the symbol was named in, or null when it can be anywhere.
	/// </summary>
	public readonly string FilePath;

	/// <summary>
	/// The places where the code model found the symbol; the code model adds them.
	/// </summary>
	public readonly List<Location> Results = new List<Location>();

	protected SymbolResolutionBase(LanguageRegistry language, string languageID, CanonicalSymbolID canonicalId, string filePath)
	{
		Language = language;
		LanguageID = languageID;
		CanonicalId = canonicalId;
		FilePath = filePath;
	}

	/// <summary>
	/// A place where the symbol stands: IsValidDefinitionRange is set when it is the symbol's
	/// definition (not only a declaration or a use).
	/// </summary>
	public class Location
	{
		public bool IsValidDefinitionRange;
		public FileLocation File;
	}

	/// <summary>
	/// The file of a found symbol and the symbol's node in the file's outline.
	/// </summary>
	public class FileLocation
	{
		public DocumentPath FileName;
		public VisitableNodeReference PersistentFileReference;
	}
}
