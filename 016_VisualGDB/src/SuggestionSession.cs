using System;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The suggestion list of one completion popup: the entries of a completion result ranked by a
/// CompletionSearcher against the text typed since completion started, the key handler of the
/// editor the popup belongs to, and the session's end (invalidated when its entries no longer apply,
/// disposed when the popup closes).
/// </summary>
public class SuggestionSession : ISessionEvents
{
    /// <summary>
    /// Commits the entry at index over range with text; false when it was not committed.
    /// </summary>
    public delegate bool CommitCallback(string text, int index, SourceRange range);

    public readonly CompletionSearcher Searcher;

    /// <summary>
    /// Null when the session is not shown by the package's own popup.
    /// </summary>
    public readonly IKeyHandler KeyHandler;

    /// <summary>
    /// How the typed text filters the list; the persistent settings that the editor host binds to
    /// the session may change it before Start.
    /// </summary>
    public CompletionSearcher.SearchOptions Options = CompletionSearcher.SearchOptions.Default;

    CompletionSearcher.SearchResult _Current;
    EventHandler _Invalidated;
    int _Disposed;

    public SuggestionSession(CompletionSearcher searcher, IKeyHandler keyHandler = null)
    {
        Searcher = searcher ?? throw new ArgumentNullException(nameof(searcher));
        KeyHandler = keyHandler;
    }

    public bool IsDisposed => _Disposed != 0;

    /// <summary>
    /// The entries as the last search ranked them.
    /// </summary>
    public CompletionSearcher.SearchResult Current => _Current;

    /// <summary>
    /// All entries of the list, in the order of the completion result.
    /// </summary>
    public ILimitBase[] GetEntries() => Searcher.Items;

    /// <summary>
    /// Filters the list by the text typed so far.
    /// </summary>
    public CompletionSearcher.SearchResult UpdateList(string typedText)
    {
        _Current = Searcher.SearchWithFallback(typedText, Options);
        return _Current;
    }

    /// <summary>
    /// Ranks the list by the text between start and the caret. With completeWord (the editor's
    /// Complete Word) an entry that is the only prefix match is committed at once through commit;
    /// true then tells the caller that the session is over and no popup is to be shown.
    /// </summary>
    public bool Start(EditorView editor, SourceCoordinates start, bool completeWord, CommitCallback commit)
    {
        var range = new SourceRange(start, editor.Coordinates);
        string typed = editor.TextInRange(range, false) ?? "";
        var result = UpdateList(typed);
        if (!completeWord || commit == null || !result.IsUnique || !result.IsPrefixMatch)
            return false;

        int index = result.Selected.Index;
        var entry = Searcher.Items[index];
        return commit(entry.Text, index, range);
    }

    /// <summary>
    /// The entries no longer apply (the document changed under them); the holders of the session
    /// let go of it.
    /// </summary>
    public void Invalidate()
    {
        _Invalidated?.Invoke(this, EventArgs.Empty);
    }

    public void AddInvalidatedHandler(EventHandler handler)
    {
        _Invalidated += handler;
    }

    public void RemoveInvalidatedHandler(EventHandler handler)
    {
        _Invalidated -= handler;
    }

    public ILogger GetLogger() => Searcher.Logger;

    /// <summary>
    /// The category filter buttons the popup shows above the list (with includeHidden, also the
    /// ones it keeps hidden). No part describes a predefined category of the C/C++ suggestion
    /// list, so there are none and the list is filtered by the typed text alone.
    /// </summary>
    public ZalmeZa.Editor.Suggestions.ICategoryFilterButton[] GetPredefinedSuggestionFilters(bool includeHidden) => new ZalmeZa.Editor.Suggestions.ICategoryFilterButton[0];

    /// <summary>
    /// Runs once; the holders are told through the invalidation event.
    /// </summary>
    public void Dispose()
    {
        if (System.Threading.Interlocked.Exchange(ref _Disposed, 1) == 0)
            Invalidate();
    }
}
