/// <summary>
/// A language service's own completion popup, used in place of the editor's list when enabled.
/// </summary>
public interface CustomPresenterFactory
{
    bool IsEnabled { get; }

    void ShowCompletionPopupForSession(SuggestionSession session, IPopupSession host);
}
