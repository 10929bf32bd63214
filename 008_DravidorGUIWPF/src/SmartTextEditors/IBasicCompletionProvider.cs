/*
 * A provider may open a completion session from the text box text, the cursor and the typed
 * character. The session holds the filtered suggestions, re-filters them on each text change
 * through UpdateItems, and offers Cancel or Commit. The context supplies file-system and
 * path-transformer lookups.
 */
using Dravidor.GUI.WPF.FilesAndLists;
using Dravidor.GUI.Portable.SmartTextEditors;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
    public interface IBasicCompletionProvider
    {
        IBasicCompletionSession TryStartCompletionSession(ICompletionProviderContext context, string text, ref int cursorPosition, char typedChar);
    }

    public interface IBasicCompletionSession
    {
        string EmptyText { get; }
        BasicCompletionSuggestion[] FilteredSuggestions { get; }
        void Cancel();
        SuggestionFilteringResult UpdateItems(string entireTextBoxText, int cursorPosition, PortableTextChangedEventArgs textChanges);
        /// <summary>
        /// Text and cursor are passed by ref, so a commit can rewrite both for the caller.
        /// </summary>
        void Commit(ref string entireTextBoxText, ref int cursorPosition, BasicCompletionSuggestion selectedResult, char commitChar);
    }

    public interface ICompletionProviderContext
    {
        IFSAccessor LookupFSAccessor();
        IPathTransformer LookupPathTransformer();
    }
}
