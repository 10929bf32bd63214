/// <summary>
/// One line of a document handed to its tokenizer.
/// </summary>
public class TokenizationRequest
{
	public int LineIndex;
	public string SourceString;
}
