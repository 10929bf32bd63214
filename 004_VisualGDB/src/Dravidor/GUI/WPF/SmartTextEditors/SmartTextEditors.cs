/*
 * Contracts for text-box completion and filter suggestions. A provider starts a session from the
 * text, the cursor and the typed character. Each later UpdateItems call then returns an action
 * that tells the caller to keep going, commit or cancel. The context gives providers file browsing
 * and path transformation. A filter controller keeps its text filter together with a suggestion
 * manager, which adds entries on a time threshold or when Return is pressed.
 */
using System;
using System.ComponentModel;
using Dravidor.GUI.WPF.FilesAndLists;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
    public enum CompletionSessionAction
    {
        None,
        Commit,
        Cancel,
        CommitAndMaybeReopen,
    }

    public interface IAutoStretchingToolBarControl
    {
        double MinWidth { get; }
        double Width { get; set; }
    }

    public interface IBasicCompletionProvider
    {
        /// <summary>
        /// The cursor is passed by ref, so a provider may move the caret while it starts a session.
        /// </summary>
        IBasicCompletionSession TryStartCompletionSession(ICompletionProviderContext context, string text, ref int cursorPosition, char typedChar);
    }

    public interface IBasicCompletionSession
    {
        string EmptyText { get; }
        BasicCompletionSuggestion[] FilteredSuggestions { get; }
        void Cancel();
        SuggestionFilteringResult UpdateItems(string entireTextBoxText, int cursorPosition, TextChangeCollection textChanges);
        /// <summary>
        /// The text and the cursor are both ref, so the session writes the edited text and the new
        /// caret position back into the caller's variables.
        /// </summary>
        void Commit(ref string entireTextBoxText, ref int cursorPosition, BasicCompletionSuggestion selectedResult, char commitChar);
    }

    public interface IBasicCompletionSessionWithBackgroundUpdates : IBasicCompletionSession
    {
        event EventHandler<CompletionSelectionUpdatedEventArgs> SelectionUpdated;
    }

    public interface ICompletionProviderContext
    {
        IFSAccessor LookupFSAccessor();
        IPathTransformer LookupPathTransformer();
    }

    public enum SuggestionAddReason
    {
        TimeThreshold,
        ReturnPressed
    }

    public interface IFilterSuggestionManager
    {
        int AutoAddTimeout { get; }
        string[] SuggestedFilters { get; }
        void AddSuggestion(string value, SuggestionAddReason reason);
        void RemoveSuggestion(string value);
    }

    public struct SuggestionFilteringResult
    {
        public CompletionSessionAction Action;
        public int Index;
        public bool IsSolidMatch;
    }

    public interface IFilterController : INotifyPropertyChanged
    {
        string TextFilter { get; set; }
        void OnEnterPressed();
        IFilterSuggestionManager Suggestions { get; }
    }
}
