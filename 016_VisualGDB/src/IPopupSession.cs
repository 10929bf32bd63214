/// <summary>
/// The completion popup host of one text view (SessionFactoryBase.GetPopupSession hands it out;
/// CompletionSessionProvider.CompletionSession implements it).
/// </summary>
public interface IPopupSession
{
    /// <summary>
    /// Closes the popup shown before and opens the request's, anchored where GetPopupSession was
    /// asked for.
    /// </summary>
    void ShowCompletionPopup(CompletionPopupRequest request);
}
