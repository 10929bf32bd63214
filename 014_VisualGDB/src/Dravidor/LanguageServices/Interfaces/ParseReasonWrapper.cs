/*
 * Reasons for a parse request, with None as 0. ShouldCancelParse and ParseContext2.Reason both use
 * them.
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
