/*
 * Supplies marker tags for a text view from two sources. The first is a list of diagnostic tags
 * that UpdateSuggestions replaces as a whole. The second is a dictionary of items that are added,
 * updated and removed one at a time, keyed by IntellisenseItem. Public changes are posted to the
 * GUI synchronization context captured in the constructor; the posted callbacks then raise
 * TagsChanged for the whole current snapshot. GetTags skips dismissed and hidden tags.
 * SuggestionTag turns an item into a smart tag, and SuggestionAction wraps each of the item's
 * actions.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;

/// <summary>
/// Smart tag menu entry that forwards display text, enabled state and invocation to one
/// SuggestionActionInfo.
/// </summary>
class SuggestionAction : ISmartTagAction
{
    SuggestionActionInfo m_Action;
    System.Windows.Media.ImageSource m_Icon;

    public SuggestionAction(SuggestionActionInfo action)
    {
        m_Action = action;
    }

    public System.Collections.ObjectModel.ReadOnlyCollection<SmartTagActionSet> ActionSets
    {
        get
        {
            return null;
        }
    }

    public string DisplayText
    {
        get
        {
            // A null name becomes empty, and underscores are doubled so a menu shows them
            // literally instead of taking one as an access-key marker.
            return (m_Action.DisplayName ?? "").Replace("_", "__");
        }
    }

    public System.Windows.Media.ImageSource Icon
    {
        get
        {
            // Resolved on first read and cached; that first read also makes sure the package is
            // loaded.
            return m_Icon ?? (m_Icon = VisualGDBPackage2012.VisualGDBPackage.EnsurePackageLoaded().IconLibrary.ResolveIcon(ZalmeZa.Editor.Suggestions.SpecialCategoryIcon.Exception).Image);
        }
    }

    public void Invoke()
    {
        m_Action.OpenSource();
    }

    public bool IsEnabled
    {
        get
        {
            return m_Action.IsValid;
        }
    }
}

class SuggestionTag : MarkerTag
{
    public readonly IntellisenseItem Source;
    public readonly bool IsHidden;
    bool m_Dismissed;

    /// <summary>
    /// Error items become Ephemeral smart tags and every other severity becomes Factoid; tags start
    /// visible unless hidden is passed.
    /// </summary>
    public SuggestionTag(SnapshotSpan span, IntellisenseItem diag, bool hidden = false) : base(diag.Severity==MessageSeverity.Error ? SmartTagType.Ephemeral : SmartTagType.Factoid, CreateActions(diag), span)
    {
        this.Source = diag;
        this.IsHidden = hidden;
    }

    /// <summary>
    /// Always returns exactly one action set, which is empty when the item has no actions.
    /// </summary>
    static System.Collections.ObjectModel.ReadOnlyCollection<SmartTagActionSet> CreateActions(IntellisenseItem diag)
    {
        List<SmartTagActionSet> actionSets = new List<SmartTagActionSet>();
        List<ISmartTagAction> actions = new List<ISmartTagAction>();
        if (diag.Actions != null)
        {
            foreach (var action in diag.Actions)
                actions.Add(new SuggestionAction(action));
        }

        actionSets.Add(new SmartTagActionSet(actions.AsReadOnly()));
        return actionSets.AsReadOnly();
    }

    public bool IsDismissed
    {
        get
        {
            return m_Dismissed;
        }
    }

    /// <summary>
    /// Has the EventHandler signature so it can subscribe to an item's StatusChanged; once set, the
    /// flag is never cleared.
    /// </summary>
    internal void MarkDismissed(object sender, EventArgs e)
    {
        m_Dismissed = true;
    }
}

class SuggestionTagger : ITagger<MarkerTag>, IEditorListener, IDisposable
{
    /// <summary>
    /// Context of the thread that built the tagger; every posted callback runs on it.
    /// </summary>
    readonly System.Threading.SynchronizationContext sc;

    ITextView tv;
    ITextBuffer tb;

    #region ITagger<MarkerTag> Members

    /// <summary>
    /// A tag made on a different snapshot than the requested span is returned without an
    /// intersection test, because SnapshotSpan.IntersectsWith throws for spans from different
    /// snapshots.
    /// </summary>
    public IEnumerable<ITagSpan<MarkerTag>> GetTags(NormalizedSnapshotSpanCollection spans)
    {
        List<ITagSpan<MarkerTag>> result = new List<ITagSpan<MarkerTag>>();
        foreach (var span in spans)
        {
            lock (m_DiagTags)
                foreach (var tag in m_DiagTags)
                    if (!tag.IsDismissed)
                        if (!tag.IsHidden)
                            if ((object)span.Snapshot != tag.Span.Snapshot || span.IntersectsWith(tag.Span))
                                result.Add(new TagSpan<MarkerTag>(tag.Span, tag));
        }

        // Dictionary tags get the same snapshot test; only the hidden flag filters them.
        foreach (var tag in m_CodeCoverageTags)
            if (!(tag.Value as SuggestionTag).IsHidden)
                foreach (var span in spans)
                    if ((object)span.Snapshot != tag.Value.Span.Snapshot || span.IntersectsWith(tag.Value.Span))
                        result.Add(new TagSpan<MarkerTag>(tag.Value.Span, tag.Value));

        return result;
    }

    #endregion

    #region ITagger<MarkerTag> Members

    public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

    #endregion

    /// <summary>
    /// Creating a control installs a Windows Forms synchronization context on the current thread if
    /// it has none, so the tagger must be constructed on the GUI thread or it throws.
    /// </summary>
    public SuggestionTagger(ITextView tv, ITextBuffer tb)
    {
        this.tv = tv;
        this.tb = tb;

        using (System.Windows.Forms.Control c = new System.Windows.Forms.Control())        //Ensure the application dispatcher is acquired in the GUI thread
        {
            c.CreateControl();

            this.sc = System.Threading.SynchronizationContext.Current;
            if (this.sc == null)
                throw new Exception("Cannot get synchronization context of the GUI thread");
        }
    }

    public void Dispose()
    {
    }

    IDEGlue m_Main;

    /// <summary>
    /// Registers this tagger as the listener; m_Main is also where callback exceptions are
    /// reported.
    /// </summary>
    public void Connect(IDEGlue m)
    {
        m_Main = m;
        m.AddListener(this);
    }

    public void Disconnect()
    {
        var m = m_Main;
        if (m != null)
            m.RemoveListener();
        // After this, exceptions in posted callbacks are swallowed instead of reported.
        m_Main = null;
    }

    List<SuggestionTag> m_DiagTags = new List<SuggestionTag>();
    object m_DiagLock = new object();
    Dictionary<IntellisenseItem, MarkerTag> m_CodeCoverageTags = new Dictionary<IntellisenseItem, MarkerTag>();

    /// <summary>
    /// Builds every new tag against the view's current snapshot before swapping the list in.
    /// </summary>
    public void UpdateSuggestions(IEnumerable<DefaultLineColumn> aDiags)
    {
        List<SuggestionTag> newTags = new List<SuggestionTag>();
        var snapshot = tv.TextSnapshot;

        if (aDiags != null)
            foreach (var diag in aDiags)
            {
                int len = diag.Length;
                // Clamps spans that run past the end: for a snapshot of length 100, Start 90 and
                // Length 20 give a length of 10.
                if (diag.Start + diag.Length > snapshot.Length)
                    len = snapshot.Length - diag.Start;

                var tag = new SuggestionTag(new SnapshotSpan(snapshot, diag.Start, len), diag);

                // Dismissal marks the tag so GetTags drops it, and the second handler schedules a
                // redraw.
                diag.StatusChanged += new EventHandler(tag.MarkDismissed);
                diag.StatusChanged += new EventHandler(Item_StatusChanged);
                newTags.Add(tag);
            }

        List<SuggestionTag> tagsToFree;

        // The old list is swapped out inside the lock, and its items are disposed outside it.
        lock (m_DiagLock)
        {
            tagsToFree = m_DiagTags;
            m_DiagTags = newTags;
        }

        foreach (var tag in tagsToFree)
            tag.Source.Dispose();

        // The redraw covers the whole snapshot that the new tags were built on.
        sc.Post(state => SignalStatusChanges(snapshot), null);
    }

    void Item_StatusChanged(object sender, EventArgs e)
    {
        sc.Post(new System.Threading.SendOrPostCallback(SignalChangesInRange), null);
    }

    /// <summary>
    /// Null items are ignored; removal runs later on the GUI thread.
    /// </summary>
    public void RemoveSuggestion(IntellisenseItem ci)
    {
        if (ci == null)
            return;

        sc.Post(state => RemoveCodeCoverageItemCore(ci), null);
    }

    public void AddSuggestion(IntellisenseItem ci, SpanInFile span)
    {
        if (ci == null)
            return;

        // Posted like the other changes, so it applies only once the GUI thread runs it.
        sc.Post(state => AddCodeCoverageItemCore(ci, span), null);
    }

    public void UpdateSuggestion(IntellisenseItem ci, SpanInFile span, bool isHidden)
    {
        if (ci == null)
            return; 

        sc.Post(state => UpdateCodeCoverageItemCore(ci, span, isHidden), null);
    }

    #region Simple callbacks

    void SignalStatusChanges(ITextSnapshot snapshot)
    {
        try
        {
            var h = TagsChanged;
            if (h != null)
                h(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
        }
        catch (Exception ex)
        {
            var m = m_Main;
            if (m != null)
                m.ReportExceptionFromCallback(ex);
        }
    }

    private void AddCodeCoverageItemCore(IntellisenseItem ci, SpanInFile span)
    {
        try
        {
            // Adding an item that is already present does nothing, so its span and hidden state
            // stay as first set.
            if (m_CodeCoverageTags.ContainsKey(ci))
                return;

            ITextSnapshot snapshot = tv.TextSnapshot;
            m_CodeCoverageTags[ci] = new SuggestionTag(new SnapshotSpan(snapshot, span.Start, span.Length), ci);

            var h = TagsChanged;
            if (h != null)
                h(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
        }
        catch (Exception ex)
        {
            var m = m_Main;
            if (m != null)
                m.ReportExceptionFromCallback(ex);
        }
    }

    private void UpdateCodeCoverageItemCore(IntellisenseItem ci, SpanInFile span, bool isHidden)
    {
        try
        {
            // Update never creates an entry; it only replaces the tag of an item that was already
            // added, applying the new span and hidden state.
            if (!m_CodeCoverageTags.ContainsKey(ci))
                return;

            ITextSnapshot snapshot = tv.TextSnapshot;
            m_CodeCoverageTags[ci] = new SuggestionTag(new SnapshotSpan(snapshot, span.Start, span.Length), ci, isHidden);

            var h = TagsChanged;
            if (h != null)
                h(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
        }
        catch (Exception ex)
        {
            var m = m_Main;
            if (m != null)
                m.ReportExceptionFromCallback(ex);
        }
    }

    private void RemoveCodeCoverageItemCore(IntellisenseItem ci)
    {
        try
        {
            MarkerTag v;
            // Removing an unknown item does nothing and raises no event.
            if (!m_CodeCoverageTags.TryGetValue(ci, out v))
                return;

            m_CodeCoverageTags.Remove(ci);

            ITextSnapshot snapshot = tv.TextSnapshot;
            var h = TagsChanged;
            if (h != null)
                h(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
        }
        catch (Exception ex)
        {
            var m = m_Main;
            if (m != null)
                m.ReportExceptionFromCallback(ex);
        }
    }

    /// <summary>
    /// Uses the view's snapshot at the time the callback runs, not the one at the moment the item's
    /// status changed.
    /// </summary>
    void SignalChangesInRange(object state)
    {
        try
        {
            ITextSnapshot snapshot = tv.TextSnapshot;
            var h = TagsChanged;
            if (h != null)
                h(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
        }
        catch (Exception ex)
        {
            var m = m_Main;
            if (m != null)
                m.ReportExceptionFromCallback(ex);
        }
    }

    #endregion
}
