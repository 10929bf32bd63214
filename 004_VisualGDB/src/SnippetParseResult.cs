/// <summary>
/// One code block of a model's reply as SnippetParser reads it: a complete snippet of a file, or
/// a block that cannot be used (cut off before its closing fence, or with no file that it
/// belongs to).
/// </summary>
public abstract class SnippetParseResult
{
	/// <summary>
	/// The block's language as written after its opening fence; empty when none was.
	/// </summary>
	public readonly string Language;

	/// <summary>
	/// The lines between the fences.
	/// </summary>
	public readonly string[] Lines;

	protected SnippetParseResult(string language, string[] lines)
	{
		Language = language ?? "";
		Lines = lines ?? new string[0];
	}

	/// <summary>
	/// A complete snippet of a named file: the whole file, or an excerpt of it when its header
	/// said so.
	/// </summary>
	public class Parsed : SnippetParseResult
	{
		public readonly string FileName;
		public readonly bool IsExcerpt;

		public Parsed(string fileName, string language, string[] lines, bool isExcerpt)
			: base(language, lines)
		{
			FileName = fileName;
			IsExcerpt = isExcerpt;
		}

		/// <summary>
		/// The snippet as a document of the file; its relevant range is not known here, so an
		/// excerpt is matched to the file's text by the merge.
		/// </summary>
		public Document ToDocument() => new Document { FileName = FileName, Language = Language, Lines = Lines };
	}

	/// <summary>
	/// A block that the reply ended inside of (the model stopped before the closing fence).
	/// </summary>
	public class Unterminated : SnippetParseResult
	{
		public readonly string FileName;

		public Unterminated(string fileName, string language, string[] lines)
			: base(language, lines)
		{
			FileName = fileName;
		}
	}

	/// <summary>
	/// A block with no file header, when the reply cannot be about a single quoted file.
	/// </summary>
	public class Unassigned : SnippetParseResult
	{
		public Unassigned(string language, string[] lines)
			: base(language, lines)
		{
		}
	}
}
