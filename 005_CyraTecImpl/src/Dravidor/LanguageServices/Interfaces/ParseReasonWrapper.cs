namespace Dravidor.LanguageServices.Interfaces
{
	/// <summary>
	/// Not marked as flags, even though MemberSelectAndHighlightBraces (3) equals
	/// MemberSelect|HighlightBraces. Compare values with equality, not bit tests.
	/// </summary>
	public enum ParseReasonWrapper
	{
		None = 0,
		MemberSelect = 1,
		HighlightBraces = 2,
		MemberSelectAndHighlightBraces = 3,
		MatchBraces = 4,
		Check = 5,
		CompleteWord = 6,
		DisplayMemberList = 7,
		QuickInfo = 8,
		MethodTip = 9,
		Autos = 10,
		CodeSpan = 11,
		Goto = 12
	}
}
