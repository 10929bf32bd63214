/*
 * Runs an AI-assisted editing or debugging session over a set of documents. Each request becomes
 * one step: the step builds outgoing code snippets and chat messages, runs the language model on a
 * background task, parses the reply into per-file edits, and applies those edits to the tabs
 * tracked in _ActiveTabs. StartEdit prepares the step and hands it to the nested AIEditStepRunner.
 * The runner's FinishStep is posted through GuiInvoker, appends the step to _Steps and calls
 * InitializeTabsFromAISession, which pushes the edits into documents through checkpoints.
 * RevertLastStep restores each file's saved undo state and moves the step onto _ReplayableSteps.
 * ReapplyLastStep and ReplayStep restore steps from there, and only in the order their Previous
 * links allow; LoadSession rebuilds a saved transcript through the same replay path.
 */
using MeldeTia;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using ObroVex.Engine;
using ObroVex.Interfaces;
using ObroVex.Session;
using ObroVex.Templates;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.FileFormats;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Parsing.SemanticOutline.Patcher;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using static Dravidor.GUI.Portable.Dialogs.AdvancedMessageBox;
using static ObroVex.Session.SavedAISession;

/// <summary>
/// Holds the per-session state that the nested runner reads and changes: the completed steps, the
/// tabs under edit keyed by path, and the reverted steps that can still be re-applied.
/// </summary>
internal class AIEditSession : SessionBase
{
    private IDocumentHost _DocumentHost;
    /// <summary>
    /// Set once from the document host's caption when the session is constructed.
    /// </summary>
    public readonly string key;
    private readonly DocumentResolver _DocumentResolver;
    private readonly AIChatView _View;
    /// <summary>
    /// Receives notifications when a step starts, when a step completes and when the session ends;
    /// each call is guarded by a null check.
    /// </summary>
    private SessionTracking.SessionObserver _Observer;
    /// <summary>
    /// Created only in debugging sessions, when the first step needs it, and disposed on close or
    /// when a new first step starts. While it is set, reply processing and FinishStep take the
    /// debugger path instead of the edit-merging path.
    /// </summary>
    private DebugController _DebugController;
    /// <summary>
    /// Request of the step now running. FinishStep clears it. RevertLastStep checks it so that it
    /// withdraws a step that was never recorded instead of removing a recorded one.
    /// </summary>
    private ScopedAIEditingRequest _PendingRequest;
    /// <summary>
    /// Read from the view only when the first step starts, so later toggles in the view do not
    /// change how this session quotes files.
    /// </summary>
    private bool _AlwaysQuoteFullFiles;

    public AIChatView View => _View;

    /// <summary>
    /// The kind of AI session (editing vs debugging)
    /// </summary>
    public readonly SavedAISessionKind sessionKind = SavedAISessionKind.Editing;

    /// <summary>
    /// Completed steps in order. A step's position here is the step index that is passed to tabs,
    /// to the runner and to scope generations.
    /// </summary>
    List<LinearAIEditingStep> _Steps = new List<LinearAIEditingStep>();
    /// <summary>
    /// Reset at the start of every revert and passed to the debug controller together with each
    /// reply.
    /// </summary>
    CheckpointLog _CheckpointLog = new CheckpointLog();
    /// <summary>
    /// Keyed by the path a step refers to. For a new file created as an unsaved snippet, the key
    /// remains the step's path, while the tab holds the created document's path.
    /// </summary>
    Dictionary<DocumentPath, FileEditState> _ActiveTabs = new Dictionary<DocumentPath, FileEditState>();
    /// <summary>
    /// Stack of reverted steps; the last entry is the one ReapplyLastStep restores next. StartEdit
    /// clears it, so re-applying is possible only until new work begins.
    /// </summary>
    List<ReplayStep2> _ReplayableSteps = new List<ReplayStep2>();

    /// <summary>
    /// The session kind is fixed here. A debugger that reports a debug context turns the session
    /// into a debugging session, and in that kind of session InitializeTabsFromAISession never
    /// applies edits to documents.
    /// </summary>
    public AIEditSession(AIEngine host, IDocumentHost documentHost)
        : base(host)
    {
        _DocumentHost = documentHost;
        if (Host.Editor?.IDE?.Debugger?.IsDebugContext ?? false)
            sessionKind = SavedAISessionKind.Debugging;

        _DocumentResolver = new DocumentResolver(host.Dispatcher);
        key = documentHost.Caption;
        _View = new AIChatView(host, documentHost, this);
        _Observer = host.Observers.CreateObserver(this);
    }

    internal override void Activate()
    {
        base.Activate();
        View.OnSessionActivated();
    }

    private AIEditStepRunner ActiveRunner { get; set; }

    public ModelRunSummary RunSummary { get; private set; }

    /// <summary>
    /// Only signals the runner. If the runner then fails with cancellation requested, its OnFailed
    /// reverts the step.
    /// </summary>
    public override void OnCancel()
    {
        ActiveRunner?.Cancel();
    }

    /// <summary>
    /// Drops queued dispatcher actions, stops the debug controller if there is one, and removes the
    /// multi-step progress bar. Called when a step fails or ends in a modal response.
    /// </summary>
    private void ClearProgress()
    {
        Host.Dispatcher.CancelPendingActions();
        _DebugController?.Stop();
        View.MultiStepProgress = null;
    }

    /// <summary>
    /// Updates the edited files with the effects of an edit step
    /// </summary>
    private void InitializeTabsFromAISession(int stepIndex, LinearAIEditingStep step)
    {
        // Every tracked tab starts out as unchanged. A tab moves to changedFiles only when a
        // pending edit is produced for it; the remaining tabs get an update with no edit
        // afterwards.
        var changedFiles = new List<FileEditState>();
        var unchangedFiles = new HashSet<FileEditState>(_ActiveTabs.Values);
        View.IncomingEditWarning = step.WarningMessage;
        var pendingEdits = new List<PendingEdit>();
        // Debugging sessions leave documents alone and only show the step and update the session
        // state.
        if (IsAutomaticEditingSession)
        {
            foreach (var f in step.EditedFiles.EnsureNotNull())
            {
                var tab = _ActiveTabs.GetOrDefault(f.FullPath);
                if (tab == null)
                {
                    // Only files created by the AI may lack a tab. An existing file without a tab
                    // means its tab was removed, for example by a revert, so the step cannot be
                    // applied.
                    if (!f.IsNewFile)
                        throw new Exception($"{f.FullPath} is no longer being edited");

                    // New files take the extension that is most common among the tracked paths,
                    // ignoring paths without an extension. For example, three .cpp tabs and one .h
                    // tab give ".cpp".
                    string extension = _ActiveTabs.Values
                        .Select(t => t.Path)
                        .GroupBy(p => PathUtil.GetExtension(p.FullPath))
                        .Select(g => new Pair<string, int>(g.Key, g.Count()))
                        .Where(p => p.First != "")
                        .MaxOrDefaultBy(p => p.Second).First;

                    var path = f.FullPath;
                    // A new file without a valid path is created as an unsaved document named
                    // Snippet plus that extension. The tab is still stored under the step's own
                    // path, so later lookups by f.FullPath find it.
                    if (!path.IsValid)
                        path = _DocumentHost.CreateDocument("Snippet" + extension, default(DocumentPath));
                    if (path.IsValid)
                        _ActiveTabs[f.FullPath] = tab = new FileEditState(this, path, _DocumentHost, stepIndex);
                }

                // The outline the AI saw is kept and copied back after StartingState is replaced,
                // because the edits below are located against that old outline and not against the
                // fresh checkpoint.
                var oldOutline = f.StartingState.OldOutline;
                // The checkpoint taken before any edit becomes the file's starting state. Its
                // UndoState is what RevertEditedFiles restores when the step is reverted.
                f.StartingState = tab.Document?.CreateCheckpoint(CheckpointOptions.Quaternary | CheckpointOptions.Primary) ?? default(StructurallyEditableDocumentCheckpoint);
                if (oldOutline != null)
                    f.StartingState.OldOutline = oldOutline;

                if (!f.SuggestedEdits.IsNullOrEmpty())
                {
                    // The returned edit is only collected at this point; it is applied after all
                    // files have been processed.
                    var edit = tab.Document?.ApplyEdits(new CoarseEditSet(f.SuggestedEdits), f.StartingState.OldOutline);
                    if (edit != null)
                    {
                        pendingEdits.Add(edit);
                        // A second checkpoint, taken after the edit is prepared, supplies the new
                        // undo state that the tab records next to the starting one.
                        var newUndoState = tab.Document?.CreateCheckpoint(CheckpointOptions.Secondary).UndoState;
                        tab.TryUpdateAITabState(stepIndex, edit, f.StartingState.UndoState, newUndoState, f.IsNewFile);
                        changedFiles.Add(tab);
                        unchangedFiles.Remove(tab);
                    }
                }
            }

            // Tabs the step did not touch still receive the step index with no edit, so their
            // state moves forward to this step.
            foreach (var tab in unchangedFiles)
                tab.TryUpdateAITabState(stepIndex, null, null, null, false);

            // Edits are applied together once every file is prepared and every tab is updated. An
            // exception thrown while preparing a later file therefore leaves the edits prepared so
            // far unapplied.
            foreach (var edit in pendingEdits)
                edit.Apply();
        }

        View.ShowStep(stepIndex, step, changedFiles.ToArray());
        // The session state follows the reply kind. A raw reply without tool calls, or a
        // structured report, puts the session in chat mode. A non-editing result makes it
        // inactive. Anything else, including a raw reply with tool calls, reports whether any file
        // changed.
        if (step.PostprocessingResult is PostprocessingResults.RawReply && step.ToolCallCount == 0)
            SessionState = AISessionState.RawChat;
        else if (step.PostprocessingResult is PostprocessingResults.StructuredReport)
            SessionState = AISessionState.RawChat;
        else if (step.PostprocessingResult is PostprocessingResults.NonEditingStepResults)
            SessionState = AISessionState.Inactive;
        else
            SessionState = changedFiles.Count > 0 ? AISessionState.ChangesApplied : AISessionState.NoChanges;

        SetState(RefreshFlags.State | RefreshFlags.Steps | RefreshFlags.Files | RefreshFlags.Summary);

        // If the primary document's tab is missing or unchanged, the first changed file whose tab
        // still shows changes is opened. Each lookup overwrites openTab, so after the loop it
        // holds the opened tab or the result of the last lookup.
        if (!_ActiveTabs.TryGetValue(_DocumentHost.RootPath, out var openTab) || openTab.State == FileEditState.SingleFileChangesState.Unchanged)
        {
            foreach (var changed in changedFiles)
            {
                if (_ActiveTabs.TryGetValue(changed.Path, out openTab) && openTab.State != FileEditState.SingleFileChangesState.Unchanged)
                {
                    Host.Editor.OpenFile(changed.Path, -1, -1, null, false);
                    break;
                }
            }
        }

        // Brings forward whichever tab the lookups above left in openTab; nothing happens when the
        // last lookup found nothing.
        openTab?.BringToFront();
    }

    public StatusReport CurrentStatus => ActiveRunner?.StatusMessage;

    public AISessionState SessionState { get; private set; }

    /// <summary>
    /// Number of steps completed
    /// </summary>
    public int StepCount => _Steps.Count;

    /// <summary>
    /// True if there are reverted steps that can be re-applied
    /// </summary>
    public bool CanReapply => _ReplayableSteps.Count > 0;

    /// <summary>
    /// Tabs with outstanding AI changes
    /// </summary>
    public FileEditState[] ModifiedFiles => _ActiveTabs.Values.ArrayWhere(t => t.AreChangesVisible);

    /// <summary>
    /// Messages added by the completed steps
    /// </summary>
    public ChatMessageBase[] ChatMessages => _Steps.SelectMany(s => s.AddedMessages).ToArray();

    /// <summary>
    /// The file where the AI session was started
    /// </summary>
    public DocumentPath PrimaryFile => _DocumentHost?.Options.Path ?? default(DocumentPath);

    /// <summary>
    /// The actual effective post-processing result of the last step (if any)
    /// </summary>
    public PostprocessingResults LastPostprocessingResult => _Steps.LastOrDefault()?.PostprocessingResult;

    /// <summary>
    /// The actual pulled scopes of the last step (if any)
    /// </summary>
    public PulledScopeSummary LastPulledScopes => _Steps.LastOrDefault()?.PulledScopes;

    /// <summary>
    /// Idle means that no runner exists or that the runner has stopped; SessionState is not
    /// consulted.
    /// </summary>
    public bool IsIdle()
    {
        if (ActiveRunner?.IsRunning ?? false)
            return false;
        return true;
    }

    /// <summary>
    /// Sends the refresh flags to every tracked tab first and then to the view.
    /// </summary>
    private void SetState(RefreshFlags flags)
    {
        foreach (var kv in _ActiveTabs)
            kv.Value.NotifyPropertyChanged(flags);
        View.SynchronizeState(flags);
    }

    public DebugSessionHandle DebugSession { get; private set; }

    private bool IsAutomaticEditingSession => sessionKind == SavedAISessionKind.Editing;

    /// <summary>
    /// Executes one step of the interactive AI refactoring
    /// </summary>
    public void StartEdit(ScopedAIEditingRequest request)
    {
        // Refuses a new step while a runner is running or while the session still reports Running.
        // Running stays set until the step is recorded, fails, is stopped or is reverted.
        if ((ActiveRunner?.IsRunning ?? false) || SessionState == AISessionState.Running)
            throw new Exception("The editing session is already active");

        // The model is looked up before any state changes, so an unknown model throws without
        // marking the session as running.
        var lm = Host.ModelStore.Get(request.LanguageModel) ?? throw new Exception("Unknown model: " + request.LanguageModel);
        _PendingRequest = request;
        SessionState = AISessionState.Running;
        // The resolver gets the request's scopes. The same resolver is used by the edit targets,
        // by the debugger and by symbol lookup in the runner.
        _DocumentResolver?.RegisterScopes(request.Scopes.AllScopes);

        // Maps each file to the step count after its latest change: a file changed in step i maps
        // to i + 1, and a tab with manual changes maps to the current count. For example, a file
        // changed in steps 0 and 2 maps to 3.
        Dictionary<DocumentPath, int> editedFileIndices = new Dictionary<DocumentPath, int>();
        for (int i = 0; i < _Steps.Count; i++)
            foreach (var f in _Steps[i].ActuallyChangedFiles)
                editedFileIndices[f.FullPath] = i + 1;
        foreach (var t in _ActiveTabs)
            if (t.Value.WereManualChangesApplied)
                editedFileIndices[t.Key] = _Steps.Count;

        int stepCount = _Steps.Count;
        if (stepCount == 0)
            _AlwaysQuoteFullFiles = View.AlwaysQuoteFullFiles;

        // A first step disposes any debug controller left over from an earlier run of this
        // session.
        if (stepCount == 0)
            ActionDisposable.DisposeAndClear(ref _DebugController);

        var template = Host.GetPromptTemplate(request);

        EditMode filePathMap;
        // Full-file quoting takes priority. Otherwise debugging sessions and context-discovery
        // templates use the debugger mode, and everything else uses the default mode.
        if (_AlwaysQuoteFullFiles)
            filePathMap = EditMode.PreferFullFiles;
        else if (sessionKind == SavedAISessionKind.Debugging || template.Timeline == AISessionTimelineType.ContextDiscovery)
            filePathMap = EditMode.DefaultForDebugger;
        else
            filePathMap = EditMode.Default;

        IEnumerable<PersistentScope> selectedScopes = request.Scopes.AllScopes;
        // Full-file mode merges the scopes per file. The debugger mode, after the first step,
        // keeps only scopes edited at or after this step or not added before it. For example, at
        // step 2 a scope added at 1 and edited at 0 is dropped, and one added at 2 is kept.
        if (filePathMap == EditMode.PreferFullFiles)
            selectedScopes = FilterScopesForMerge(selectedScopes.ToArray());
        else if (filePathMap == EditMode.DefaultForDebugger && _Steps.Count > 0)
            selectedScopes = selectedScopes.ArrayWhere(s => (s.EditedAtStep >= stepCount) || !(s.AddedAtStep < stepCount));

        // The edit targets combine the selected scopes, the primary file and the per-file change
        // indices. EditScope then builds the outgoing documents that are quoted to the model.
        var targets = Host.CreateEditTargets(selectedScopes, request.MergingStrategy, new SingleItemList2<DocumentPath>(request.PrimaryFile), editedFileIndices, _DocumentResolver);
        Document[] outgoing;
        using (var scope = new EditScope(Host, targets, null, ex => { }, request.MergingStrategy))
            outgoing = scope.Build(request.MergingStrategy, selectedScopes.ToArray()).Documents;

        var errorContext = new ErrorSetContext(Host, template, ErrorSetLookup.Get(View.PromptModel.SelectedErrorSet));
        errorContext.Attach(outgoing);
        // Starting new work discards the reverted steps, so they can no longer be re-applied.
        _ReplayableSteps.Clear();

        if (sessionKind == SavedAISessionKind.Debugging && _DebugController == null)
        {
            // The IDE must accept control for a debugging session; otherwise the step throws
            // before anything is sent.
            _DebugController = Host.IDEControl.StartControlling() ?? throw new Exception("Failed to start controlling the IDE");
        }

        var toolSets = Host.CreateToolSet(template.AllowedToolSets, filePathMap);

        // The IDE control session is opened once and kept across all later steps.
        if (sessionKind == SavedAISessionKind.Debugging && DebugSession == null)
            DebugSession = _DebugController.BeginIDEControlSession(_DocumentResolver, default(DebugSessionOptions));

        // Runs after the debug controller exists, because composing the messages loads the current
        // debugger state through it.
        var messages = ComputeTextMessagesForStepExecution(request, outgoing, stepCount, template, filePathMap, out var numPreviouslyAddedMessages, out var numAddedMessages);
        // Removes edits attached to tabs by the previous step before tabs for the new outgoing
        // files are added.
        ClearPendingEdits();

        // In editing sessions, every outgoing snippet must come from a file, and each file gets a
        // tab now so that edits in the reply have a tab to land on. GetUnassignedStepIndex gives
        // these tabs the index -1.
        if (IsAutomaticEditingSession)
        {
            foreach (var f in outgoing)
            {
                var path = f.Source?.Path ?? default(DocumentPath);
                if (!path.IsValid)
                    throw new Exception("Found an outgoing snippet without an underlying file");
                else if (!_ActiveTabs.TryGetValue(path, out var tb))
                    _ActiveTabs[path] = tb = new FileEditState(this, path, _DocumentHost, GetUnassignedStepIndex());
            }
        }

        AIEditStepRunner pr = new AIEditStepRunner(this, request, messages, numAddedMessages, outgoing, lm, template.Postprocessor, _Steps.LastOrDefault(), stepCount, errorContext, template.AllowEditingAllSnippets, numPreviouslyAddedMessages, toolSets, template.Timeline, filePathMap);
        // The view follows the runner's text buffer while the step runs; FinishStep sets it back
        // to null.
        View.ActiveAIModelRequest = pr.stateTracker;
        ActiveRunner = pr;
        SetState(RefreshFlags.Progress);
        // The observer is told about the step, with the attached error messages, before the runner
        // starts.
        _Observer?.OnStepStarted(request, errorContext?.Messages);
        pr.Start();
    }

    /// <summary>
    /// Gets the list of messages to be sent to the AI for the next session step
    /// </summary>
    private List<ChatMessageBase> ComputeTextMessagesForStepExecution(ScopedAIEditingRequest request, Document[] outgoing, int stepCount, AdvancedPromptTemplate template, EditMode filePathMap, out int numPreviouslyAddedMessages, out int numAddedMessages)
    {
        // The latest step with a positive debugger state generation supplies the starting
        // generation; the value is zero when there is none.
        numPreviouslyAddedMessages = 0;
        for (int i = _Steps.Count - 1; i >= 0; i--)
            if (_Steps[i].DebuggerStateGeneration > 0)
            {
                numPreviouslyAddedMessages = _Steps[i].DebuggerStateGeneration;
                break;
            }

        bool forceFetchCurrentCode = false;
        numAddedMessages = 0;
        List<ChatMessageBase> messages = new List<ChatMessageBase>();

        string text;
        // Only steps on the template's timeline count as history for this prompt.
        var selectedSteps = _Steps.ArrayWhere(s => s.Timeline == template.Timeline);
        // There are three cases. If any timeline step was a raw reply without tool calls, the
        // history of all steps is resent with the original prompt. With no timeline steps, the
        // template builds a fresh initial prompt. Otherwise the timeline history is resent with a
        // follow-up message.
        if (selectedSteps.Any(s => s.PostprocessingResult is PostprocessingResults.RawReply && !s.HadToolCalls))
        {
            foreach (var s in _Steps)
                messages.AddRange(s.AddedMessages);

            numAddedMessages = messages.Count;

            text = request.OriginalUserPrompt;
        }
        else if (selectedSteps.Length == 0)
        {
            var mergingStrategy = Host.MergingStrategies.Find(request.MergingStrategy?.GetMergingStrategyReference());
            var pulledContexts = _Steps.Select(s => s.PostprocessingResult).OfType<PostprocessingResults.PulledContext>().ToArray();
            // Instructions expanded by the latest pulled-context step, if any, are passed into the
            // chunk request for the initial prompt.
            var expandedInstructions = pulledContexts.LastOrDefault()?.ExpandedInstructionsText;
            var builder = new ChunkRequest(request, outgoing, mergingStrategy?.Current, Path.Combine(Host.ProjectDataFolder, "Chunks"), expandedInstructions)
            {
                RelativePathType = filePathMap
            };

            text = template.ComputeInitialPrompt(builder);
            // A fresh prompt always gets the debugger state appended, even when no new states were
            // recorded.
            forceFetchCurrentCode = true;
        }
        else
        {
            foreach (var s in selectedSteps)
                messages.AddRange(s.AddedMessages);
            numAddedMessages = messages.Count;

            {
                ContextBuilder sb = new ContextBuilder();
                // The follow-up message opens with the results of the previous step's IDE actions:
                // the extra tool summary and one line per batch job.
                var latestActions = _Steps.LastOrDefault()?.PostprocessingResult as PostprocessingResults.IDEControlSummary;
                if (latestActions != null)
                {
                    if (!string.IsNullOrEmpty(latestActions.ExtraToolSummary))
                        sb.AddLines(latestActions.ExtraToolSummary);

                    if (!latestActions.BatchJobResults.IsNullOrEmpty())
                    {
                        sb.AddLine("Batch debug request results: ");
                        foreach (var r in latestActions.BatchJobResults)
                            sb.AddLine(r.JobID + ": " + r.Summary);
                    }
                }

                // The parsed prompt text is used when present, and the original prompt otherwise.
                var userPrompt = request.ParsedPrompt.Text ?? request.OriginalUserPrompt;
                if (!string.IsNullOrEmpty(userPrompt))
                    sb.AddLine(userPrompt);

                if (filePathMap != EditMode.LatestVersionsFirst)
                {
                    // Requotes only snippets whose source generation is at least the step count,
                    // meaning they changed since the history was sent. In latest-versions-first
                    // mode this is skipped, because the runner prepends all snippets itself.
                    foreach (var f in outgoing.ArrayWhere(f => f.Source != null && f.Source.Generation >= stepCount))
                        sb.AddSnippet(f, filePathMap);
                }

                text = sb.GetText();
            }
        }

        if (sessionKind == SavedAISessionKind.Debugging && _DebugController != null)
        {
            // Loads the debugger states newer than the known generation and advances the
            // generation counter when the debugger reports a newer one. The state text is appended
            // only for a fresh prompt or when new states were recorded.
            var state = _DebugController.LoadCurrentState(_DocumentResolver, numPreviouslyAddedMessages);
            var useDebuggerState = forceFetchCurrentCode || !state.RecordedStates.IsNullOrEmpty();
            if (state.Generation > numPreviouslyAddedMessages)
                numPreviouslyAddedMessages = state.Generation;

            if (useDebuggerState)
                text += _DocumentResolver.BuildDebuggerStatePrompt(state);
        }

        // A user message is added unless the text is empty and the history already ends with a
        // tool message. In that case the tool result remains the last message.
        if (!string.IsNullOrEmpty(text) || !(messages.LastOrDefault() is ToolChatMessage))
            messages.Add(new TextChatMessage { Origin = ChatMessageOrigin.User, Text = text });

        return messages;
    }

    private int GetUnassignedStepIndex()
    {
        return -1;
    }

    private void ClearPendingEdits()
    {
        foreach (var tab in _ActiveTabs.Values)
            tab.AttachEdit(null);
    }

    public ReplayStep2 RevertLastStep()
    {
        // Only the checkpoint log is reset before RevertEditedFiles asks about manual edits. If
        // the user declines, it throws OperationCanceledException and the steps stay as they are.
        _CheckpointLog.Reset();
        RevertEditedFiles();
        int stepIndex = _Steps.Count - 1;

        ReplayStep2 result = null;

        // A pending request means a step was started but never recorded. Only that request is
        // withdrawn, and the view gets it back for editing.
        if (_PendingRequest != null)
        {
            View.SynchronizeAIEditorState(AIChatView.StepUpdateKind.Replace, _PendingRequest, null, null, 0, default(StepEventArgs));
            _PendingRequest = null;
            SessionState = AISessionState.Inactive;
        }
        else if (stepIndex >= 0)
        {
            var tb = _Steps[stepIndex];
            // The last step's files go back to their starting checkpoints. Tabs whose index is at
            // or after this step are detached and dropped.
            RevertEditedFiles(tb);
            foreach (var kv in _ActiveTabs.ToArray())
                if (kv.Value.SequentialIndex >= stepIndex)
                {
                    kv.Value.Detach(stepIndex);
                    _ActiveTabs.Remove(kv.Key);
                }

            PostprocessingResults res = null;
            PulledScopeSummary scopes = null;
            // When there is an earlier step, its files are rolled back and its edits are applied
            // again through InitializeTabsFromAISession, so the tabs and the view show it as the
            // latest step.
            if (stepIndex > 0)
            {
                var res2 = _Steps[stepIndex - 1];
                RevertEditedFiles(res2);
                InitializeTabsFromAISession(stepIndex - 1, res2);
                res = res2.PostprocessingResult;
                scopes = res2.PulledScopes;
                result = new ReplayStep2(tb, res2);
            }
            else
            {
                // Reverting the only step leaves the session inactive, with the view cleared and
                // every tab reset to step -1.
                SessionState = AISessionState.Inactive;
                View.ShowStep(-1, null, null);
                foreach (var v in _ActiveTabs.Values)
                    v.TryUpdateAITabState(-1, null, null, null, false);
                result = new ReplayStep2(tb, null);
            }

            tb.ClearFileLevelCheckpoints();
            // The entry pairs the removed step with its predecessor, which is null for the first
            // step. ReplayStep later compares that predecessor with the last remaining step.
            _ReplayableSteps.Add(result ?? throw new NullReferenceException("Missing replayable step"));
            _Steps.RemoveAt(stepIndex);
            // The view gets the removed step's request back, so it can be edited and sent again.
            View.SynchronizeAIEditorState(AIChatView.StepUpdateKind.Replace, tb.OriginalRequest, res, scopes, tb.ToolCallCount, default(StepEventArgs));
        }
        else throw new Exception("The active editing session does not have any steps");

        View.RenderFreshestEdits();
        _PendingRequest = null;
        SetState(RefreshFlags.State | RefreshFlags.Steps | RefreshFlags.Progress | RefreshFlags.Summary);
        return result;
    }

    private void RevertEditedFiles()
    {
        // A step still being computed has no recorded state to revert.
        if (ActiveRunner?.IsRunning ?? false)
            throw new Exception("Cannot revert AI edit that is still being computed");

        // Lists tabs edited by hand after the AI changes. For example, two such files give "a.c
        // and 1 other files have been manually edited…".
        var files = _ActiveTabs.Where(t => t.Value.WereManualChangesApplied).ToArray();
        if (files.Length > 0)
        {
            var path = files[0].Key;
            var message = path.FileName + " ";
            if (files.Length > 1)
                message += $"and {files.Length - 1} other files have ";
            else
                message += "has ";

            if (!Host.Editor.GUIService.MessageBoxes.Ask(message + "been manually edited after applying the AI changes. These changes will be lost if you revert the last AI edit. Proceed?", CommonMessageBoxImageType.Question))
                throw new OperationCanceledException();
        }
        // Drops the runner, so IsIdle and CurrentStatus no longer refer to the finished step.
        ActiveRunner = null;
        ClearPendingEdits();
    }

    public void ReapplyLastStep(bool includeExtraFiles)
    {
        if (_ReplayableSteps.Count == 0)
            throw new Exception("Cannot re-apply AI edits. No edits were rolled back.");

        // The manual-edit prompt runs before the step is taken off the stack, so declining it
        // leaves the stack unchanged.
        RevertEditedFiles();
        var changes = _ReplayableSteps.Last();
        _ReplayableSteps.RemoveAt(_ReplayableSteps.Count - 1);
        // Opens tabs for every file in the step's request scopes. A revert may have removed them,
        // and InitializeTabsFromAISession throws for an edited file that is not new and has no
        // tab.
        if (includeExtraFiles && IsAutomaticEditingSession)
        {
            foreach (var x in changes.Current.OriginalRequest.Scopes.AllScopes)
            {
                var path = x.FilePath;
                if (path.IsValid && !_ActiveTabs.TryGetValue(path, out var tab))
                    _ActiveTabs[path] = tab = new FileEditState(this, path, _DocumentHost, GetUnassignedStepIndex());
            }
        }
        // The request of the next reverted step, if any, is passed on, so the view shows that
        // request instead of restoring the replayed one.
        ReplayStep(changes, _ReplayableSteps.LastOrDefault()?.Current?.OriginalRequest);
    }

    public void ReplayStep(ReplayStep2 replayableChange, ScopedAIEditingRequest originalRequest = null)
    {
        // A step may follow only the step it was recorded after, compared by reference. For
        // example, the pair (step 3, step 2) replays only while step 2 is last in _Steps.
        if (replayableChange.Previous != _Steps.LastOrDefault())
            throw new Exception("Cannot replay an out-of-order step");
        var ns = replayableChange.Current;
        // Tabs are updated with the step's index before the step is appended. This matches
        // FinishStep, which appends first and then passes the count minus one.
        InitializeTabsFromAISession(_Steps.Count, ns);
        _Steps.Add(ns);
        _PendingRequest = null;
        if (originalRequest != null)
            View.SynchronizeAIEditorState(AIChatView.StepUpdateKind.Replace, originalRequest, ns.PostprocessingResult, ns.PulledScopes, ns.ToolCallCount, default(StepEventArgs));
        else
            View.SynchronizeAIEditorState(AIChatView.StepUpdateKind.Restore, ns.OriginalRequest, ns.PostprocessingResult, ns.PulledScopes, ns.ToolCallCount, new StepEventArgs(ns));
        View.RenderFreshestEdits();
        SetState(RefreshFlags.State | RefreshFlags.Steps | RefreshFlags.Progress | RefreshFlags.Summary);
    }

    private void RevertEditedFiles(LinearAIEditingStep step)
    {
        View.IncomingEditWarning = null;
        foreach (var f in step.EditedFiles)
        {
            var tab = _ActiveTabs.GetOrDefault(f.FullPath);
            // When a file has no starting undo state and its tab has a document, the file is
            // skipped if the step suggested no edits, and otherwise the step throws. A file
            // without a document falls through with nothing to revert.
            if (f.StartingState.UndoState == null)
            {
                if (tab?.Document != null)
                {
                    if (f.SuggestedEdits == null)
                        continue;
                    throw new Exception($"{f.FullPath} does not have a saved checkpoint");
                }
            }
            // Restores the file's starting state and then clears the tab's file-level checkpoints.
            f.StartingState.UndoState?.RevertToState();
            tab?.Document?.ClearFileLevelCheckpoints();
        }
    }

    public void OpenFile(DocumentPath path)
    {
        Host.Editor.OpenFile(path, -1, -1, null, false);
    }

    public void RefreshView()
    {
        SetState(RefreshFlags.Files);
    }

    public void Stop()
    {
        SessionState = AISessionState.Inactive;
        SetState(RefreshFlags.Progress | RefreshFlags.Files);
    }

    internal bool TryResumeSession(IDocumentHost document, bool create)
    {
        // The session resumes only when it has steps, the document's root path is valid and has a
        // tab, that tab accepts the document, and the user agrees.
        if (_Steps.Count == 0)
            return false;
        var path = document.RootPath;
        if (!path.IsValid)
            return false;

        if (!_ActiveTabs.TryGetValue(path, out var tab))
            return false;
        if (!tab.CanResumeFromDocument(document))
            return false;

        if (!Host.Editor.GUIService.MessageBoxes.Ask("Would you like to continue the previous AI session?", CommonMessageBoxImageType.Question))
            return false;
        else return true;
    }

    /// <summary>
    /// Finish the session
    /// </summary>
    public override void CloseSession()
    {
        // Computed before the tabs are disposed. It is true when every tab was rejected, and also
        // when there are no tabs.
        bool allFilesRejected = !_ActiveTabs.Values.Any(f => f.State != FileEditState.SingleFileChangesState.Rejected);
        foreach (var tab in _ActiveTabs.Values)
            tab.Dispose();
        _ActiveTabs.Clear();
        ActiveRunner?.Cancel();
        SessionState = AISessionState.Inactive;
        View.ResetForNewSession();
        // With steps recorded, the observer learns whether the session kept any regular edits: at
        // least one tab was not rejected and at least one step was a regular edit.
        if (_Steps.Count > 0)
            _Observer?.OnSessionEnded(!allFilesRejected && _Steps.Any(sx => sx.PostprocessingResult is PostprocessingResults.RegularEdit));

        ActionDisposable.DisposeAndClear(ref _DebugController);
        // The host is told last, after tabs, the runner and the debug controller have been
        // released.
        Host.EndSession(this);
    }

    /// <summary>
    /// Saves the steps, the session kind and the accumulated cost from RunSummary.
    /// </summary>
    public SavedAISession ToSavedSession() => new SavedAISession
    {
        Steps = _Steps.ToArray(),
        Kind = sessionKind,
        TotalCost = RunSummary.TotalCost
    };

    public void SaveSession(string path)
    {
        BSPEngine.XmlTools.SaveObject(ToSavedSession(), path, new Type[0]);
    }

    public void RefreshLastStep()
    {
        var ls = _Steps.LastOrDefault();
        // With no steps, the view receives null values and a tool call count of zero.
        View.SynchronizeAIEditorState(AIChatView.StepUpdateKind.Restore, ls?.OriginalRequest, ls?.PostprocessingResult, ls?.PulledScopes, ls?.ToolCallCount ?? 0, default(StepEventArgs));
    }

    public void RevertAll()
    {
        // The loop stops when the view can no longer go back, not when the step count reaches
        // zero. If the user declines a revert, the exception ends the loop.
        while (View.CanGoBack)
            RevertLastStep();
    }

    /// <summary>
    /// Shows a "Exit the current AI session" message box
    /// </summary>
    internal void ResolveChanges(string message)
    {
        // Closes without asking when every modified file is read-only, or when none are modified.
        // A modified file whose document is null still counts as changeable.
        if (!ModifiedFiles.Any(t => t.Document?.IsReadOnly != true))
        {
            CloseSession();  //No point in keeping the session that cannot be modified anyway
            return;
        }

        var buttons = new[]
        {
            new ButtonDescription { Name = "Accept All", Result = ReviewChoice.Accept, IsDefault = true },
            new ButtonDescription { Name = "Revert All", Result = ReviewChoice.RevertAll },
            new ButtonDescription { Name = "Review changes", Result = ReviewChoice.Review, IsCancel = true }
        };

        // The numeric result is cast back to ReviewChoice, matching each button's Result. Choosing
        // review, or any other result, shows the freshest edits and throws
        // OperationCanceledException so the caller stops and the session stays open.
        switch ((ReviewChoice)Host.Editor.GUIService.MessageBoxes.ShowAdvanced(message, Host.Editor.IDE.MainForm, CommonMessageBoxImageType.Question, buttons))
        {
            case ReviewChoice.Accept:
                CloseSession();
                return;

            case ReviewChoice.RevertAll:
                RevertAll();
                CloseSession();
                return;

            case ReviewChoice.Review:
            default:
                View.RenderFreshestEdits();
                throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// Computes a message summarizing recoverable errors found when formatting code for AI editing
    /// </summary>
    public static StatusReport BuildFormatWarning(Document[] documents, IEnumerable<Exception> earlyErrors = null)
    {
        // Gathers each document's source error and the early errors, dropping nulls. Zero errors
        // give null, one gives its own message, and more give a count header followed by one
        // message per line.
        var exs = documents.Select(d => d.Source?.Error).Concat(earlyErrors ?? new Exception[0]).WhereNotNullArray();
        switch (exs.Length)
        {
            case 0:
                return null;
            case 1:
                return new StatusReport(StatusReportType.Warning, exs[0].Message, null);
            default:
                return new StatusReport(StatusReportType.Warning, $"Found {exs.Length} recoverable errors when trying to format code for AI editing:\n" + string.Join("\n", exs.ArraySelect(x => x.Message)), null);
        }
    }

    public int CountStepsWithFlags(ProcessingOptions flags)
    {
        // A step without a result has category 0 and never matches. Any shared bit counts; for
        // example, flags 0b0110 match a category of 0b0100.
        int count = 0;
        foreach (var step in _Steps)
        {
            var result = step.PostprocessingResult;
            int category = result == null ? 0 : (int)result.Classify();
            if ((category & (int)flags) != 0)
                count++;
        }
        return count;
    }

    public bool HasRegularEditFrom(int startIndex)
    {
        // A startIndex at or beyond the step count returns false.
        for (int i = startIndex; i < _Steps.Count; i++)
            if (_Steps[i].PostprocessingResult is PostprocessingResults.RegularEdit)
                return true;

        return false;
    }

    public void ExportTutorial()
    {
        var ti = Host.Editor.IDE as IIDETutorialSupport ?? throw new Exception("Tutorial exporting not supported");
        string dir = Host.Editor.GUIService.CommonDialogs.ShowFileDialog(new FileBrowseRequest { Type = FileDialogType.Save });
        // A null path means the dialog was cancelled, and nothing is exported.
        if (dir != null)
        {
            // The target directory must not exist yet; it is created further down.
            if (Directory.Exists(dir))
                throw new Exception(dir + " already exists");

            // Collects one text per file. An edited file gets its text from the start of the first
            // step that edited it, and a file named only in request scopes is read from disk as it
            // is now.
            Dictionary<DocumentPath, string> gitLFSMap = new Dictionary<DocumentPath, string>();
            foreach (var step in _Steps)
                foreach (var f in step.EditedFiles)
                    if (!gitLFSMap.ContainsKey(f.FullPath))
                        gitLFSMap[f.FullPath] = f.StartingState.AllText;

            foreach (var step in _Steps)
                foreach (var scope in step.OriginalRequest.Scopes.AllScopes)
                {
                    var path = scope.FilePath;
                    if (path.IsValid && !gitLFSMap.ContainsKey(scope.FilePath))
                        gitLFSMap[scope.FilePath] = File.ReadAllText(scope.FilePath.FullPath);
                }

            // Exported files keep their paths relative to the solution's directory.
            var root = Host.Editor.IDE.Solution.Source.Directory;

            foreach (var kv in gitLFSMap)
            {
                var relPath = PathUtil.Transform(root, kv.Key.FullPath, PathUtil.PathSemanticsOptions.Relative, PathSemanticsFlags.Default);
                var path = Path.Combine(dir, relPath);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, kv.Value);
            }

            // The transcript's paths are rebased to the same root before it is saved as
            // session.xml, and the tutorial is registered pointing at that file.
            var transcript = new SavedAISession { Steps = _Steps.ToArray(), Kind = sessionKind }.WithPathTransformation(new SessionPathRemapper(root).Rebase);
            var transcriptName = "session.xml";
            Directory.CreateDirectory(dir);
            BSPEngine.XmlTools.SaveObject(transcript, Path.Combine(dir, transcriptName), new Type[0]);
            ti.RegisterTutorial(new AttachedTutorial { RootPath = dir, TranscriptLocation = new GitLFSFileReference { RepositoryPath = "dravidor.ai", FileRelativePath = transcriptName } });
        }
    }

    internal void LoadSession(SavedAISession transcript)
    {
        // Loading is allowed only into an empty session, because the replay chain starts from a
        // null predecessor.
        if (_Steps.Count > 0)
            throw new Exception("Cannot load session state over an existing session");

        LinearAIEditingStep next = null;
        // Builds the stack so that the first step ends up last, each entry paired with the step
        // before it. Steps A, B, C give [(C,B), (B,A), (A,null)], so ReapplyLastStep replays A,
        // then B, then C.
        foreach (var s in transcript.Steps)
        {
            _ReplayableSteps.Insert(0, new ReplayStep2(s, next));
            next = s;
        }
        // Each re-apply opens tabs for the step's scope files before applying the step.
        while (_ReplayableSteps.Count > 0)
            ReapplyLastStep(true);
    }

    internal PersistentScope[] FilterScopesForMerge(PersistentScope[] scopes)
    {
        // Collapses the scopes into one whole-file scope per path, keeping the earliest added step
        // and the latest edited step. For example, scopes added at 1 and 3 and edited at 2 and 4
        // become one scope with added 1 and edited 4.
        if (_AlwaysQuoteFullFiles && scopes != null)
            return scopes.GroupBy(s => s.FilePath).Select(g => new PersistentScope
            {
                FilePath = g.Key,
                AddedAtStep = g.Min(s => s.AddedAtStep),
                EditedAtStep = g.Max(s => s.EditedAtStep)
            }).ToArray();
        return scopes;
    }

    /// <summary>
    /// Runs one step on a background task: it queries the model, resolves tool calls, merges the
    /// reply into per-file edits and posts the finished step back to the session.
    /// </summary>
    private class AIEditStepRunner : UiDispatcher.BackgroundTask
    {
        private AIEditSession _Session;
        /// <summary>
        /// Number of resent history messages; messages from this index on belong to this step.
        /// </summary>
        private readonly int _FirstNewMessage;
        private readonly Document[] _outgoing;
        private readonly IValueStore<LanguageModelSetup> _Model;
        private readonly AdvancedPromptTemplate.PostprocessingRequest _Postprocessor;
        /// <summary>
        /// Token total of the session before this step. It is subtracted from the prompt count so
        /// that the user message gets only the tokens this step added.
        /// </summary>
        private int _SessionTotalTokens;
        private readonly int _CurrentStep;
        private readonly ErrorSetContext _ErrorContext;
        /// <summary>
        /// When true, edits are kept even for files whose snippet was quoted as read-only.
        /// </summary>
        private readonly bool _WritableFilesCanBeEdited;
        private readonly int _PreviousDebuggerState;
        private readonly ScopedAIEditingRequest _OriginalRequest;
        private readonly bool _IsAlreadyExplored;
        private readonly IContextSource2<ItemDescriptor> _SentToolSets;
        private readonly AISessionTimelineType _SessionTimelineType;
        private readonly EditMode _PathMode;
        private bool _IsAutoStarted;
        List<ChatMessageBase> _Messages = new List<ChatMessageBase>();
        /// <summary>
        /// One entry per outgoing file plus any file the reply creates. The values become the
        /// step's EditedFiles.
        /// </summary>
        private readonly Dictionary<DocumentPath, EditedFile> _VirtualTabInfo = new Dictionary<DocumentPath, EditedFile>();
        public readonly ObservableTextBuffer stateTracker = new ObservableTextBuffer();

        public AIEditStepRunner(AIEditSession session, ScopedAIEditingRequest request, List<ChatMessageBase> messages, int firstNewMessage,
            Document[] outgoing, IValueStore<LanguageModelSetup> model,
            AdvancedPromptTemplate.PostprocessingRequest postprocessor,
            LinearAIEditingStep previousStep, int currentStep, ErrorSetContext errorContext,
            bool writableFilesCanBeEdited, int previousDebuggerState, IContextSource2<ItemDescriptor> toolSets,
            AISessionTimelineType sessionTimelineType, EditMode pathMode) : base(session.Host.Dispatcher)
        {
            _Session = session;
            _IsAutoStarted = request.IsAutoStarted;
            _Messages = messages;
            _FirstNewMessage = firstNewMessage;
            _outgoing = outgoing;
            _Model = model;
            _Postprocessor = postprocessor;
            _SessionTotalTokens = previousStep?.Summary.TotalTokens ?? 0;
            _CurrentStep = currentStep;
            _ErrorContext = errorContext;
            _WritableFilesCanBeEdited = writableFilesCanBeEdited;
            _PreviousDebuggerState = previousDebuggerState;
            _OriginalRequest = request;
            _SentToolSets = toolSets;
            _SessionTimelineType = sessionTimelineType;
            _PathMode = pathMode;
            _IsAlreadyExplored = previousStep?.PulledScopes?.Origin == PulledScopeSummary.PulledContextOrigin.ImpactAnalysis;

            // Uses two passes so writable sources are registered first. A read-only source is
            // added only when no entry exists for its path, so a path quoted both ways is recorded
            // as writable.
            for (int pass = 0; pass < 2; pass++)
                foreach (var f in outgoing)
                {
                    bool includeInTabs;
                    if (pass == 0)
                        includeInTabs = f.Source.IsWritable;
                    else
                        includeInTabs = !f.Source.IsWritable && !_VirtualTabInfo.ContainsKey(f.Source.Path);

                    if (includeInTabs)
                        _VirtualTabInfo[f.Source.Path] = new EditedFile(f.Source.Path, f.Source.IsWritable);
                }
        }

        protected override void ExecuteRun()
        {
            var setup = _Model.Current;
            using (var chat = _Session.Host.ModelStore.OpenChatSession(setup))
            {
                var runInfo = new ModelRunInfo(setup);
                ReportProgress(new StatusReport(runInfo.DisplayName + " is starting...", -1d));

                PostprocessingStrategy postprocessor = null;
                // Templates that expand instructions use a dedicated parser that takes over all
                // reply processing.
                if (_Postprocessor is AdvancedPromptTemplate.PostprocessingRequest.ExpandInstructions ei)
                    postprocessor = new ExpandedInstructionsParser(_Session, ei);

                var tools = ToolDefinitions.FromDictionaries(_SentToolSets?.Dictionaries);
                // In latest-versions-first mode, every outgoing snippet is quoted once in a system
                // message at the head of the history.
                if (_PathMode == EditMode.LatestVersionsFirst)
                {
                    var sb = new ContextBuilder();
                    sb.AddLine("-----------------------------------------------\n");
                    sb.AddLine("Latest versions of all files mentioned above:\n");
                    foreach (var f in _outgoing)
                        sb.AddSnippet(f, _PathMode);
                    _Messages.Insert(0, new TextChatMessage { Origin = ChatMessageOrigin.System, Text = sb.GetText() });
                }

                var outcome = RunModel(setup.Key.ToString(), chat, runInfo, tools);
                var textResult = outcome.Messages.EnsureNotNull().OfType<TextChatMessage>().FirstOrDefault();
                // Tool calls come from the "tool_calls" list in the first text reply's metadata;
                // each dictionary in that list becomes one call context.
                var toolCallData = (textResult?.ParsedMetadata?.TryLookupValue("tool_calls") as JSONObject.List)?.Contents?.OfType<JSONObject.Dictionary>()?.ToArray();
                var toolCalls = toolCallData?.ArraySelect(t => new ComponentContext(t));
                var lines = textResult?.Text?.Split('\n').ArraySelect(s => s.TrimEnd('\r'));

                // A reply with neither text lines nor tool calls fails the step.
                if (lines.IsNullOrEmpty() && toolCallData.IsNullOrEmpty())
                    throw new Exception("Model reply was empty");

                // Progress is created on the dispatcher, and only for tool calls or a fenced block
                // in a known language, such as a line "```cpp" when cpp is known. Otherwise the
                // existing progress, which may be null, is used.
                var progress = _Session.Host.Dispatcher.Invoke(() =>
                {
                    if (!toolCalls.IsNullOrEmpty() || lines.Select(s => s.Trim()).Any(s => s.StartsWith("```") && AIEngine.IsKnownLanguage(s.Substring(3))))
                    {
                        var view = _Session.View;
                        if (view.MultiStepProgress == null)
                            view.MultiStepProgress = new MultiStepProgress(_Session.Host.Dispatcher);
                    }
                    return _Session.View.MultiStepProgress;
                });

                var requests = _SentToolSets == null ? null : ToolSetResolver.Resolve(_SentToolSets, toolCalls);
                if (requests == null)
                    requests = new IContextSource<ItemDescriptor>[0];

                // Symbol lookups are resolved first and removed from the requests; the remaining
                // requests go to the reply processor.
                var pulledScopes = CreateReplayPullSummary(ref requests, progress);
                var summary = ParsedChatReplyProcessor(lines, progress, postprocessor, requests, textResult?.Text);

                // Each tool call with an ID gets a tool message carrying its response, or an empty
                // text when it has none.
                var toolMessages = toolCalls?.Where(c => c?.CallID != null).ArraySelect(c => new ToolChatMessage { CallID = c.CallID, Origin = ChatMessageOrigin.Tool, Text = c.Response ?? "" });

                _Messages.AddRange(outcome.Messages ?? new ChatMessageBase[0]);
                _Messages.AddRange(toolMessages ?? new ToolChatMessage[0]);
                AssignTokenCounts(outcome, _FirstNewMessage);

                var totalSummary = outcome.Summary;
                // While the merge reports rejected edits, the model is sent their IDs and reasons
                // as JSON and runs again without tools. Token totals build up in totalSummary.
                while (summary is PostprocessingResults.RegularEdit ri && !ri.RejectedEdits.IsNullOrEmpty())
                {
                    _SessionTotalTokens = outcome.Summary.TotalTokens;
                    var rejectionReplyBuilder = new StringBuilder();
                    rejectionReplyBuilder.AppendLine("The following edits have failed. Write updated versions of the failed edits, using the same IDs, do I know which one replaces what.");
                    rejectionReplyBuilder.AppendLine("```json");
                    var serializer = new MessageBuilder();
                    using (var list = serializer.BeginList(false))
                    {
                        foreach (var w in ri.RejectedEdits)
                            using (var item = list.BeginItem())
                            {
                                item.Write("id", w.EditID);
                                item.Write("reason", w.Reason);
                            }
                    }

                    rejectionReplyBuilder.AppendLine(serializer.GetText());
                    rejectionReplyBuilder.AppendLine("```");

                    _Messages.Add(new TextChatMessage { Origin = ChatMessageOrigin.User, Text = rejectionReplyBuilder.ToString() });
                    outcome = RunModel(setup.Key.ToString(), chat, runInfo, null);

                    _Messages.AddRange(outcome.Messages ?? new ChatMessageBase[0]);
                    AssignTokenCounts(outcome, _FirstNewMessage);
                    totalSummary += outcome.Summary;

                    // Reparses the text of every AI message since this step began, so edits from
                    // the first reply are combined with the corrections.
                    var replyLines = _Messages.Slice(_FirstNewMessage, int.MaxValue)
                        .OfType<TextChatMessage>()
                        .Where(m => m.Origin == ChatMessageOrigin.AI)
                        .SelectMany(m => (m.Text + "\n").Split('\n'))
                        .ToArray();
                    summary = ParsedChatReplyProcessor(replyLines, progress, postprocessor, null, string.Join("\n", replyLines));
                }

                var responseMessages = _Messages.Slice(_FirstNewMessage, int.MaxValue);
                try
                {
                    // Updates the model's usage statistics and stores them. Any failure is
                    // swallowed so it cannot fail the step.
                    var updatedSetup = _Model.Current;
                    updatedSetup.Statistics.Update(totalSummary, default(DateTime));
                    _Model.Add(updatedSetup);
                }
                catch
                {
                }

                // The next step starts automatically when symbols were pulled or when the reply
                // asked for an edit.
                bool autoStartNextStep = pulledScopes != null;
                if (summary is PostprocessingResults.EditRequest)
                    autoStartNextStep = true;

                var nextStep = new LinearAIEditingStep(_OriginalRequest, _VirtualTabInfo.Values, totalSummary, responseMessages, AIEditSession.BuildFormatWarning(_outgoing)?.Text, summary, pulledScopes, toolCalls?.Length ?? 0, _IsAutoStarted, autoStartNextStep, _SessionTimelineType)
                {
                    AttachedErrors = _ErrorContext?.Messages,
                    DebuggerStateGeneration = _PreviousDebuggerState,
                };

                // Recording the step touches tabs and the view, so it is posted to the GUI thread.
                GuiInvoker.InvokeAsync(() => FinishStep(nextStep));
            }
        }

        private void AssignTokenCounts(ModelRunOutcome outcome, int firstMessage)
        {
            // Walks backward to firstMessage. The newest user message gets the prompt tokens minus
            // the session total, and the newest AI message gets the response tokens. For example,
            // a prompt of 12000 with 9000 already counted gives 3000. Skipped when no total was
            // reported.
            if (outcome.Summary.TotalTokens > 0)
            {
                bool promptAssigned = false;
                bool responseAssigned = false;
                for (int i = _Messages.Count - 1; i >= firstMessage; i--)
                {
                    var message = _Messages[i];
                    if (!promptAssigned && message.Origin == ChatMessageOrigin.User)
                    {
                        message.TokenCountIfKnown = outcome.Summary.PromptTokens - _SessionTotalTokens;
                        promptAssigned = true;
                    }
                    else if (!responseAssigned && message.Origin == ChatMessageOrigin.AI)
                    {
                        message.TokenCountIfKnown = outcome.Summary.ResponseTokens;
                        responseAssigned = true;
                    }

                    if (promptAssigned & responseAssigned)
                        break;
                }
            }
        }

        private ModelRunOutcome RunModel(string modelName, ChatSession chat, ModelRunInfo runInfo, ToolDefinitions tools)
        {
            // Sends the whole history, including messages added by earlier passes of the
            // correction loop.
            var runner = chat.CreateCompletionRun(runInfo, _Messages.ToArray(), tools) ?? throw new Exception("Unknown model: " + modelName);
            ModelRunOutcome outcome = default(ModelRunOutcome);
            // The log title is the prompt truncated to 20 characters, or "Edit" followed by the
            // primary file's name when truncation yields null.
            string title = TextUtil.Truncate(_OriginalRequest?.OriginalUserPrompt, 20) ?? "Edit " + _OriginalRequest.PrimaryFile.FileName;
            using (var request = _Session.Host.ChatLog.BeginRequest(title, runInfo, _Messages.ToArray(), this, stateTracker, tools))
            {
                // Every request in the chat log is marked completed or failed, and a failure is
                // rethrown to fail the step.
                try
                {
                    outcome = runner.Execute(request);
                    request.Complete(outcome);
                }
                catch (Exception ex)
                {
                    request.Fail(ex);
                    throw;
                }
            }
            return outcome;
        }

        private PulledScopeSummary CreateReplayPullSummary(ref IContextSource<ItemDescriptor>[] remainingRequests, MultiStepProgress progress)
        {
            List<IContextSource<ItemDescriptor>> updatedRequests;
            var newSymbols = new SymbolLocationResolver(_outgoing, _Session._DocumentResolver, progress)
                .ResolveRequests(this, _Session.Host, remainingRequests, out updatedRequests);
            // Returns null when the resolver consumed none of the requests, that is, when the
            // counts are equal. Otherwise the requests shrink to the rest, and the discovered
            // symbols become scopes.
            if (remainingRequests.Length == updatedRequests.Count)
                return null;
            remainingRequests = updatedRequests.ToArray();

            return new PulledScopeSummary
            {
                Origin = PulledScopeSummary.PulledContextOrigin.SymbolByName,
                DiscoveredScopes = newSymbols?.Select(GetPersistentScope).ToArray()
            };
        }

        private PostprocessingResults ParsedChatReplyProcessor(string[] lines, MultiStepProgress progress, PostprocessingStrategy postprocessor, IContextSource<ItemDescriptor>[] requests, string replyText)
        {
            // A template-specific parser, when present, decides the result alone.
            if (postprocessor != null)
                return postprocessor.ParseOptions(lines, this, _CurrentStep);

            // A tool-issued edit request with text takes priority over snippet parsing.
            var editRequest = requests?.OfType<EditRequestSource>().FirstOrDefault();
            if (editRequest != null && editRequest.Text != null)
                return new PostprocessingResults.EditRequest { Lines = editRequest.Text.Split('\n') };
            else if (_Postprocessor is AdvancedPromptTemplate.PostprocessingRequest.ForcedRaw)
                return new PostprocessingResults.RawReply();

            // Parses code snippets from the reply, matched against the keys of the outgoing
            // documents.
            List<Document> updatedFiles = SnippetParser.Parse(lines, _outgoing.Select(d => d.Key)).ToArray()
                .OfType<SnippetParseResult.Parsed>()
                .Select(x => x.ToDocument())
                .ToList();
            _ErrorContext?.ExcludeFixed(updatedFiles);

            // In debugging sessions the controller decides first. Without progress the result is
            // null, and a null result from the controller falls through to the steps below.
            if (_Session._DebugController != null)
            {
                if (progress == null)
                    return null;

                var result = _Session._DebugController.ProcessReply(new ProjectSnapshot2(_Session.View.RequestContext, this, progress, _outgoing, updatedFiles.ToArray(), requests, _CurrentStep, replyText, _Session._DocumentResolver, _Session._CheckpointLog));
                if (result != null)
                    return result;
            }

            if (_Postprocessor is AdvancedPromptTemplate.PostprocessingRequest.StructuredReport)
                return new PostprocessingResults.StructuredReport();

            var patches = new SemanticPatchSet();
            ActionStore impactActions = null;
            // Impact analysis runs only when the template asks for it and the previous step did
            // not already come from impact analysis.
            if (_Postprocessor is AdvancedPromptTemplate.PostprocessingRequest.AnalyzeEditImpact && !_IsAlreadyExplored)
                impactActions = new ActionStore();

            RejectedEdit[] rejectedOldEdits = null;
            // Groups snippets by event sink, with the sink-less group last. A sink produces its
            // own patches; the sink-less group is merged by the request's strategy, and only the
            // two diff strategies report rejected edits.
            foreach (var g in _outgoing.GroupBy(d => d.Source?.Owner?.EventSink).OrderBy(g => g.Key == null ? 1 : 0))
            {
                if (g.Key != null)
                {
                    var source = new EventSource(g.ToArray(), _CurrentStep, updatedFiles, _OriginalRequest.Scopes.AllScopes.ToArray());
                    g.Key.Handle(source, patches, impactActions);
                }
                else if (_OriginalRequest.MergingStrategy is CodeMergingStrategy.FallbackDiff)
                {
                    var merger = new DiffPatcher(g.ToArray(), _Session._DocumentHost);
                    merger.ApplyEdits(_CurrentStep, updatedFiles.ToArray(), patches, out rejectedOldEdits);
                }
                else if (_OriginalRequest.MergingStrategy is CodeMergingStrategy.InteractiveDiff)
                {
                    var merger = new InteractiveDiffMerger(g.ToArray(), _Session._DocumentHost);
                    merger.Merge(_CurrentStep, updatedFiles.ToArray(), patches, out rejectedOldEdits);
                }
                else
                {
                    var merger = new DefaultChunkMerger(g.ToArray(), _Session._DocumentHost);
                    merger.Merge(_CurrentStep, updatedFiles.ToArray(), patches);
                }
            }

            if (impactActions != null && impactActions.Actions.Count > 0)
            {
                new ImpactAnalysisRunner(_Session, impactActions.Actions, _outgoing).Run(lines, this, _CurrentStep);
                SymbolCache.Invalidate("Impact analysis");
            }

            // Every patched file must be an outgoing file. Edits are kept for writable files, or
            // for any file when the template allows editing all snippets.
            foreach (var fileEdits in patches.FileEdits)
            {
                if (!_VirtualTabInfo.TryGetValue(fileEdits.Path, out var fx))
                    throw new Exception($"{fileEdits.Path} does not have a saved checkpoint");

                if (fx.IsWritable || _WritableFilesCanBeEdited)
                    fx.SuggestedEdits = fileEdits.Edits;
            }

            // Files created by the reply become new-file entries, each holding a single edit that
            // replaces the entire file.
            foreach (var newFile in patches.References.EnsureNotNull())
            {
                var x = newFile;
                var doc = new DocumentPath(x.Reference.FileName);
                _VirtualTabInfo[doc] = new EditedFile(doc, true)
                {
                    IsNewFile = true,
                    SuggestedEdits = new[] { CoarseTextEdit.ReplaceEntireFile(doc, x.Reference.Lines) }
                };
            }

            // The result is a regular edit whenever any snippet parsed, even if no patch resulted;
            // otherwise it is a raw reply.
            if (updatedFiles.Count > 0)
                return new PostprocessingResults.RegularEdit { PersistentScopesCreatedByAI = patches.Scopes, RejectedEdits = rejectedOldEdits };

            return new PostprocessingResults.RawReply();
        }

        /// <summary>
        /// Records a completed step in the session
        /// </summary>
        private void FinishStep(LinearAIEditingStep step)
        {
            ReportProgress(null);
            _Session.View.ActiveAIModelRequest = null;
            _Session._PendingRequest = null;
            // The step is appended before the tabs are updated, so its index is the count minus
            // one.
            _Session._Steps.Add(step);
            _Session.RunSummary += step.Summary;
            _Session.InitializeTabsFromAISession(_Session._Steps.Count - 1, step);

            var multiStep = new StepEventArgs(step);
            _Session.View.SynchronizeAIEditorState(AIChatView.StepUpdateKind.Append, step.OriginalRequest, step.PostprocessingResult, step.PulledScopes, step.ToolCallCount, multiStep);
            _Session._Observer?.OnStepCompleted();

            if (step.PostprocessingResult is PostprocessingResults.StructuredReport)
                _Session.DebugSession?.OnStructuredReportChanged(step.AddedMessages?.OfType<TextChatMessage>().LastOrDefault()?.Text);

            // Debugging sessions stop here. With no modal response, no tool messages and no batch
            // results, a warning response is created; a modal response ends the run, and otherwise
            // the view waits for the next IDE control step.
            if (_Session._DebugController != null)
            {
                var controlSummary = step.PostprocessingResult as PostprocessingResults.IDEControlSummary;
                var modalResponse = controlSummary?.ModalResponse;
                if (modalResponse == null && !step.AddedMessages.OfType<ToolChatMessage>().Any())
                    if (controlSummary?.BatchJobResults.IsNullOrEmpty() != false)
                        modalResponse = new PostprocessingResults.IDEControlSummary.ModalResponseToUser.Basic { Text = "The AI did not produce any additional tool calls", Type = StatusReportType.Warning };
                if (modalResponse != null)
                {
                    _Session.ClearProgress();
                    _Session.View.PromptModel.SetModalResponse(modalResponse);
                    return;
                }

                _Session.View.EnterModalState(AIChatView.ModalRequestType.IDEControlStep, true, true);
                return;
            }

            // A step that pulled scopes enters the continued-termination state; any other
            // auto-started step enters the plain continue state.
            if (step.AutoStartNextStep)
            {
                if (step.PulledScopes != null)
                {
                    _Session.View.EnterModalState(AIChatView.ModalRequestType.ContinuedTermination, true, true);
                    return;
                }

                _Session.View.EnterModalState(AIChatView.ModalRequestType.Continue, true, true);
                return;
            }

            // The run is over, so its progress bar is removed.
            _Session.View.MultiStepProgress = null;
        }

        protected override void OnProgressReport(StatusReport report)
        {
            base.OnProgressReport(report);
            // The session's state refresh is posted to the GUI thread at the default priority.
            GuiInvoker.InvokeAsync(RefreshSessionState, DispatchPriority.DefaultDispatcherPriority);
        }

        protected override void OnFailed(Exception ex)
        {
            base.OnFailed(ex);
            _Session.SessionState = AISessionState.Failed;
            _Session.SetState(RefreshFlags.State);
            _Session.ClearProgress();
            // After a cancelled step, RevertLastStep finds the pending request and withdraws it.
            if (CancelRequested)
                _Session.RevertLastStep();
        }

        private PersistentScope GetPersistentScope(DiscoveredSymbol symbol)
        {
            // Discovered symbols are scoped as added at the next step, quoted in full and marked
            // as found by the model.
            return symbol.ToScope(_CurrentStep + 1, new ReferencedNodeQuotingMode.Full(), new PersistentScopeOrigin.ModelDrivenDiscovery());
        }

        private void RefreshSessionState()
        {
            _Session.SetState(RefreshFlags.State);
        }
    }

    public AISessionState GetState() => SessionState;

    /// <summary>
    /// Keeps all edits and ends the session (the "Accept All" of ResolveChanges).
    /// </summary>
    public void Accept() => CloseSession();

    /// <summary>
    /// Pairs a step with the step it followed, so ReplayStep can refuse to replay steps out of
    /// order.
    /// </summary>
    public class ReplayStep2
    {
        public readonly LinearAIEditingStep Current;
        public readonly LinearAIEditingStep Previous;
        public ReplayStep2(LinearAIEditingStep current, LinearAIEditingStep previous)
        {
            Current = current;
            Previous = previous;
        }
    }

    public class SessionPathRemapper
    {
        private readonly string _Root;
        public SessionPathRemapper(string root)
        {
            _Root = root;
        }
        /// <summary>
        /// Rewrites a valid path relative to the root and keeps its target ID; an invalid path is
        /// returned as it is.
        /// </summary>
        public DocumentPath Rebase(DocumentPath path) =>
            !path.IsValid ? path : new DocumentPath(PathUtil.Transform(_Root, path.FullPath, PathUtil.PathSemanticsOptions.Relative, PathSemanticsFlags.Default), path.TargetID);
    }

    /// <summary>
    /// ResolveChanges casts the message box result to these values, matching each button's Result.
    /// </summary>
    public enum ReviewChoice
    {
        Accept = 0,
        RevertAll = 1,
        Review = 2,
    }
}
