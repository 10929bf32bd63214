/// <summary>
/// The bracket characters around a call's parameter list; '\0' means the default bracket.
/// </summary>
public struct DelimiterOptions
{
	public char b;	//Open bracket
	public char c;	//Close bracket
}
