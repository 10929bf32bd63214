/// <summary>
/// The bracket characters around a call's parameter list; '\0' means the default bracket.
/// </summary>
public struct DelimiterOptions
{
	public char OpenBracket;
	public char CloseBracket;
	/// <summary>
	/// Where the call's bracket opens: the place of the call that its signature tip belongs to.
	/// </summary>
	public ZalmeZa.Editor.Coordinates.SourceCoordinates Position;
}
