/*
 * Model for a path suggestion bar: its texts, a fix action, and temporary or permanent hiding.
 */
namespace VisualGDB.WPF.SourceBars
{
    public interface IPathSuggestionFixModel
    {
        string Text { get; }
        string ButtonText { get; }
        string TemporaryHideText { get; }
        string PermanentHideText { get; }
        void Execute();
        void Hide(bool permanently);
    }
}
