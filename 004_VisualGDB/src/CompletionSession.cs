/// <summary>
/// The completions that the engine found at one position (CppSession.ResolveSymbol): Count
/// entries in the token and line buffers, with the context they were asked in.
/// </summary>
public class CompletionSession
{
	public readonly int Count;
	public readonly byte[] Tokens;
	public readonly byte[] Lines;
	public readonly CompletionContextInfo Context;
	public readonly CompletionMetadata Metadata;
	public readonly FileHandle Unit;

	public CompletionSession(int count, byte[] tokens, byte[] lines, CompletionContextInfo context, CompletionMetadata metadata, FileHandle unit)
	{
		Count = count;
		Tokens = tokens;
		Lines = lines;
		Context = context;
		Metadata = metadata;
		Unit = unit;
	}
}
