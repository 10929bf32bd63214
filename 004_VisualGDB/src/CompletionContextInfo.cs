/// <summary>
/// Where a completion was asked for, as the native engine reports it with the completions: the
/// clang completion context and the extent of the text that the completions replace.
/// </summary>
public struct CompletionContextInfo
{
	public int a;
	public int b;
	public int c;
	public int d;
}
