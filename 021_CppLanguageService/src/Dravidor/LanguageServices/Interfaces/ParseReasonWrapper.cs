/*
 * Lists reasons a parse is requested, read through IParseSource.Reason and passed to
 * ShouldCancelParse.
 */
namespace Dravidor.LanguageServices.Interfaces
{
    public enum ParseReasonWrapper
    {
        None = 0,
        MemberSelect = 1,
        HighlightBraces = 2,
        /// <summary>
        /// This is its own value, because the enum is not marked Flags.
        /// </summary>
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
