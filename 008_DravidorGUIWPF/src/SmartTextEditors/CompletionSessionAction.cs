namespace Dravidor.GUI.WPF.SmartTextEditors
{
    public enum CompletionSessionAction
    {
        /// <summary>
        /// None is zero, so a default SuggestionFilteringResult requests no action.
        /// </summary>
        None,
        Commit, //Commit text
        Cancel, //Close completion session
        CommitAndMaybeReopen,
        /// <summary>
        /// Close the session, then try to start a new one at the caret.
        /// </summary>
        CancelAndMaybeReopen,
    }
}
