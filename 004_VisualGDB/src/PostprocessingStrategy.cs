using static ObroVex.Session.SavedAISession;

/// <summary>
/// Reads the reply lines of one AI step (the step's index given) into its post-processing result,
/// in place of the default reading of the reply as edits.
/// </summary>
abstract class PostprocessingStrategy
{
    public abstract PostprocessingResults ParseOptions(string[] lines, UiDispatcher.BackgroundTask task, int index);
}
