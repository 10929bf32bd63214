using ZalmeZa.Documents;

/// <summary>
/// A symbol definition request checked against the known files: the request as it came, the file
/// it names, and the tool call that waits for the definition.
/// </summary>
public class SymbolLoad
{
	public readonly RawSymbolResolutionRequest Request;
	public readonly DocumentPath File;
	public readonly ComponentContext Source;

	public SymbolLoad(RawSymbolResolutionRequest request, DocumentPath file, ComponentContext source)
	{
		Request = request;
		File = file;
		Source = source;
	}

	public class RawSymbolResolutionRequest
	{
		public readonly string Token;
		public readonly string SourceFile;
		public readonly int LineNumber;
		public readonly string RequestType;
		public readonly string Context;

		public RawSymbolResolutionRequest(string token, string sourceFile, int lineNumber, string requestType, string context)
		{
			Token = token;
			SourceFile = sourceFile;
			LineNumber = lineNumber;
			RequestType = requestType;
			Context = context;
		}
	}
}
