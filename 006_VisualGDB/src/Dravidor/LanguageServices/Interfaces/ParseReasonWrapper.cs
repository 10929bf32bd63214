/*
 * Members have no explicit values, so None is zero, each next member counts up by one, and
 * reordering changes their numbers.
 */
namespace Dravidor.LanguageServices.Interfaces
{
	public enum ParseReasonWrapper
	{
		None,
		MemberSelect,
		HighlightBraces,
		MemberSelectAndHighlightBraces,
		MatchBraces,
		Check,
		CompleteWord,
		DisplayMemberList,
		QuickInfo,
		MethodTip,
		Autos,
		CodeSpan,
		Goto,
	}
}
