/*
 * Backs a prompt editor by keeping the prompt text in a TextBuffer shown through a
 * DocumentRenderer, storing the prompt's references by tag, and exposing error-set and
 * expanded-prompt choices as change-notifying properties. Each content change bumps a revision
 * counter and restarts a timer. When the timer ticks, a background PromptParseJob matches the
 * prompt against a snapshot of the references. Its result reaches the ResultSink only if no newer
 * edit happened in the meantime. A typed character can also open an @-completion popup, and
 * references committed there join the same dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObroVex.GUI.PromptCompletionPopup;
using ObroVex.Session;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using ZalmeZa.Documents;
using static ObroVex.Session.SavedAISession.PostprocessingResults;

public partial class PromptViewModel : PromptViewModelBase
{
    readonly DocumentPath targetFile;
    readonly bool forPlanning;
    readonly ResultSink resultSink;
    readonly PromptDocumentHandle documentHandle;
    readonly AIChatView _engine;
    TextBuffer promptData = new TextBuffer(null);
    /// <summary>
    /// Each reference is keyed by its Tag, and a later reference with the same tag replaces the
    /// earlier one. The tokenizer reads this dictionary to decide which @-names to highlight, and
    /// each PromptParseJob copies it.
    /// </summary>
    Dictionary<string, PromptBasedReference> allReferences = new Dictionary<string, PromptBasedReference>();

    public PromptViewModel(ServiceContainer services, AIChatView engine, DocumentPath targetFile, ResultSink resultSink, bool forPlan) : base(services)
    {
        this.resultSink = resultSink;
        forPlanning = forPlan;
        // The completion host set as Root also serves as the tokenizer for prompt lines.
        PromptDocument = new DocumentRenderer(this, promptData, false, null, null) { Root = new CompletionEditorHost(this) };

        PromptDocument.MergedDocument.ContentChanged.Subscribe(PromptDocument_LineChanged, HandlerOptions.UIThread);
        documentHandle = PromptDocument.CreateHandle();
        PromptDocument.Backend = new TagHighlighter(this);

        _engine = engine;
        this.targetFile = targetFile;
        // The timer is created stopped, and only PromptDocument_LineChanged starts it, so the
        // interval of 200 acts as the delay after the last edit.
        referenceCompletionTimer = new PortableTimer(200, Timer_Tick, false, null, null);
    }

    private GardaTec.Terminal.CommandLineEditor activeDockedEditor;

    public GardaTec.Terminal.CommandLineEditor Editor
    {
        get { return activeDockedEditor; }
        set { activeDockedEditor = value; }
    }

    /******** Prompt-completion *******/
    void PromptDocument_LineChanged(TextBuffer sender, EditorEventArgs e)
    {
        // Every edit makes any running parse outdated, because OnActiveModelCreated compares the
        // job's generation with this counter. Stopping and then starting pushes the tick back, so
        // a burst of typing produces one parse after the last change.
        referenceCompletionRevision++;
        lastReferenceCompletionClientStarted = DateTime.Now;
        referenceCompletionTimer.Stop(); //Restart the resolution timer
        referenceCompletionTimer.Start();
        // Only edits whose source carries a character go on to @-completion; all other edits just
        // schedule a parse.
        if (e.Source is CharInfo charInfo && charInfo.Char.HasValue)
            ProcessPromptCompletionCharacter(e, charInfo.Char.Value);
    }

    PortableTimer referenceCompletionTimer;
    int referenceCompletionRevision;
    DateTime lastReferenceCompletionClientStarted;
    /// <summary>
    /// This field is non-null while a parse job runs, so at most one job exists at a time.
    /// </summary>
    PromptParseJob activeModelCreationClient;
    private SplitButtonOptionList expandedPromptSplitButtonSource;
    private IOutlineNode[] allErrorSets;
    private IOutlineNode selectedErrorSet;
    /// <summary>
    /// A value of -1 means the number of included errors is unknown, and IncludedErrorSummary then
    /// omits the number.
    /// </summary>
    private int errorFromContext = -1;
    /// <summary>
    /// While a popup model is open, no new @-completion starts.
    /// </summary>
    ModelImpl activeModel;
    private bool reusedErrorFixingPrompt;
    private StatusReport modalReplyStatus;

    void Timer_Tick(object sender, EventArgs e)
    {
        // The tick fires once; the timer only starts again on the next edit.
        referenceCompletionTimer.Stop();
        if (IsDisposed)
            return;
        // A running job is not interrupted; OnActiveModelCreated starts a new one if the revision
        // moved on in the meantime.
        if (activeModelCreationClient != null)
            return;
        activeModelCreationClient = new PromptParseJob(this, referenceCompletionRevision);
    }

    private void OnActiveModelCreated(PromptParseJob client, PromptBasedReference[] refs)
    {
        activeModelCreationClient = null;
        // For example, a job started at revision 5 may return after two more edits have raised the
        // revision to 7. Its references are dropped and a new job parses the revision-7 text. Only
        // a result that matches the current revision reaches the sink.
        if (client.generation != referenceCompletionRevision)
            activeModelCreationClient = new PromptParseJob(this, referenceCompletionRevision);
        else
            resultSink?.ApplyPromptReferences(refs);
    }

    void OnCompletionPopupClosed(object sender, EventArgs e)
    {
        // Only the popup currently tracked is forgotten, so a late dismissal of an older model
        // does not clear a newer one.
        if (sender == activeModel)
            activeModel = null;
    }

    void OnReferenceCommitted(object sender, ReferenceCommittedArgs e)
    {
        // References with a null tag are ignored, and an existing entry with the same tag is
        // overwritten.
        var key = e.Reference?.Tag;
        if(key != null)
            allReferences[key] = e.Reference;
    }

    public override void Dispose()
    {
        // The flag is set first so that a pending tick and a running job's CancellationToken see
        // the disposal.
        IsDisposed = true;
        this.PromptDocument.Dispose();
        base.Dispose();
    }

    public DocumentRenderer PromptDocument { get; }

    public string Prompt
    {
        get { return promptData.Text; }
        set
        {
            promptData.Text = value;
            OnPropertyChanged(nameof(Prompt));
        }
    }

    public PromptBasedReference[] PromptReferences
    {
        // When no references are stored, this returns null rather than an empty array.
        get { return allReferences.Values.ToArray().NullIfEmpty(); }
        private set
        {
            // The setter replaces the stored references rather than merging them. A null array
            // leaves the dictionary empty, entries with a null Tag are skipped, and the last of
            // several duplicate tags wins.
            allReferences.Clear();
            foreach (var r in value.EnsureNotNull())
                if (r.Tag != null)
                    allReferences[r.Tag] = r;
        }
    }

    public bool IsDisposed { get; private set; }
    public bool IsPlanningMode { get; private set; }

    public void LoadSavedPrompt(string prompt, PromptBasedReference[] references, SavedAISession.PostprocessingResults output = null)
    {
        // References are replaced before the text so that tokenizing the new prompt can find its
        // tags in allReferences.
        this.PromptReferences = references;
        this.ModalReplyStatus = null;

        // Alternatives appear only when the saved output holds expanded instructions with at least
        // one option; otherwise any earlier alternatives are cleared.
        if (output is ExpandedInstructions expandedPrompts && !expandedPrompts.Options.IsNullOrEmpty())
        {
            SplitButtonOption[] buttonAndSource = expandedPrompts.Options.ArraySelect(x => new ExpandedPromptOption(this, x));
            ExpandedPromptAlternatives = new SplitButtonOptionList(buttonAndSource);
        }
        else
            ExpandedPromptAlternatives = null;
        this.Prompt = prompt;
        OnPropertyChanged(nameof(IsPlanningMode));
    }

    public SplitButtonOptionList ExpandedPromptAlternatives
    {
        get { return expandedPromptSplitButtonSource; }
        set
        {
            expandedPromptSplitButtonSource = value;
            OnPropertyChanged(nameof(ExpandedPromptAlternatives));
        }
    }

    public IOutlineNode[] AllErrorSets
    {
        get { return allErrorSets; }
        set
        {
            allErrorSets = value;
            OnPropertyChanged(nameof(AllErrorSets));
        }
    }

    public IOutlineNode SelectedErrorSet
    {
        get { return selectedErrorSet; }
        set { SetSelectedErrorSet(value, true); }
    }

    public void SetSelectedErrorSet(IOutlineNode s, bool saveToSession)
    {
        // The comparison happens before assignment, so reselecting the same set neither rewrites
        // the session nor reruns analysis.
        bool hasChanges = selectedErrorSet != s;
        selectedErrorSet = s;
        // The previous count belonged to the old selection; SetIncludedErrorCount supplies a new
        // one.
        errorFromContext = -1;
        OnPropertyChanged(nameof(SelectedErrorSet));
        OnPropertyChanged(nameof(IncludedErrorSummary));
        if (saveToSession && hasChanges)
        {
            var v = s?.Text;
            // A selection without text leaves the stored preference unchanged, but analysis still
            // runs.
            if (v != null)
                _engine.Host.Solution.Sessions.GetOrCreateSavedSession().PreferredErrorSource = v;
            _engine.RequestContext.RunAnalysis(false, null, null);
        }
    }

    public bool ReusedErrorFixingPrompt
    {
        get { return reusedErrorFixingPrompt; }
        private set
        {
            reusedErrorFixingPrompt = value;
            OnPropertyChanged(nameof(ReusedErrorFixingPrompt));
        }
    }

    /// <summary>
    /// For example, a count of 3 gives "The context includes 3 error messages from:", while the -1
    /// default leaves the number out.
    /// </summary>
    public string IncludedErrorSummary => errorFromContext >= 0 ? $"The context includes {errorFromContext} error messages from:" : "The context includes error messages from:";

    /// <summary>
    /// This returns the live dictionary rather than a copy, so callers see the stored references
    /// and can change them.
    /// </summary>
    public Dictionary<string, PromptBasedReference> GetReferences() => allReferences;

    public bool CancelCompletion()
    {
        // This returns true when an open popup was cancelled. activeModel itself is cleared only
        // when the model raises Dismissed.
        if(activeModel != null)
        {
            activeModel.Cancel();
            return true;
        }
        return false;
    }
}
