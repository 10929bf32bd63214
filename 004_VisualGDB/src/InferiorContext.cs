/// <summary>
/// The stopped target as the stop handlers see it: they may hold it stopped or let it continue.
/// </summary>
public interface InferiorContext
{
    CompletionHandle CreateHold(bool continueAfterRelease);
    void ContinueSession();
}
