using ZalmeZa.Documents;

/// <summary>
/// One line of a document handed to its tokenizer. The C/C++ editor's requests also carry the
/// file's session (null for a line outside a file, such as a watch expression), the file's last
/// parse and how the line is to be read; FilePath names the document the line belongs to.
/// </summary>
public class TokenizationRequest
{
	public int LineIndex;
	public string SourceString;

	public readonly EditorContext File;
	public readonly ParseResult? LastParseResult;
	public readonly TokenizationRequestFlags Flags;
	readonly DocumentPath _FilePath;

	public TokenizationRequest()
	{
	}

	public TokenizationRequest(string lineText, int lineIndex, EditorContext file, ParseResult? lastParseResult, TokenizationRequestFlags flags, DocumentPath filePath = default(DocumentPath))
	{
		SourceString = lineText;
		LineIndex = lineIndex;
		File = file;
		LastParseResult = lastParseResult;
		Flags = flags;
		_FilePath = filePath;
	}

	public virtual DocumentPath FilePath => _FilePath;
}
