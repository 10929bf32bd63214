using System.Collections.Generic;
using System.Linq;
using ObroVex.Session;
using ZalmeZa.Parsing.SemanticOutline;

/// <summary>
/// The screen model of one AI editing session (AIEditSession.View; the AI session tool window's
/// SessionModel): the prompt editor (PromptModel) and the request's scopes and guidelines
/// (RequestContext) that the next step is sent with, the step that is shown with the files it
/// changed, the progress and the streamed reply of the running step, and what the session waits
/// for from the user.
/// </summary>
public class AIChatView : ObservableBase
{
	readonly AIEditSession _Session;
	readonly IDocumentHost _DocumentHost;
	MultiStepProgress _MultiStepProgress;
	string _IncomingEditWarning;
	bool _AlwaysQuoteFullFiles;
	ObservableTextBuffer _ActiveAIModelRequest;
	ModalRequestType? _ModalRequest;
	int _CurrentStepIndex = -1;
	SavedAISession.LinearAIEditingStep _CurrentStep;
	FileEditState[] _ChangedFiles = new FileEditState[0];

	public AIEngine Host { get; }

	/// <summary>
	/// The scopes, references and guidelines that the next step is sent with.
	/// </summary>
	public Workspace2 RequestContext { get; }

	/// <summary>
	/// The editor of the next step's prompt.
	/// </summary>
	public PromptViewModel PromptModel { get; }

	/// <summary>
	/// The views of files that show the request's scopes in them (RequestContext tells them of
	/// changes).
	/// </summary>
	public List<IScopeWatcher> ScopeWatchers { get; } = new List<IScopeWatcher>();

	/// <summary>
	/// Runs the analyses of what the next step would send (RequestContext.RunAnalysis).
	/// </summary>
	internal DependencyAnalyzer DependencyAnalyzer { get; }

	/// <summary>
	/// The scopes are edited by the fallback editor (FallbackScopeConfigurator): without the IDE's
	/// code model the scopes' outline nodes, which make the editors of their own, are not known.
	/// </summary>
	internal bool UseFallbackScopeEditor => Host.ErrorSetProvider == null;

	/// <summary>
	/// The scope that the session was started from (the document host's).
	/// </summary>
	public ScopeBase Scope => _DocumentHost.Provider;

	internal AIChatView(AIEngine host, IDocumentHost documentHost, AIEditSession session)
	{
		Host = host;
		_DocumentHost = documentHost;
		_Session = session;
		DependencyAnalyzer = new DependencyAnalyzer(host.Dispatcher, () => RequestContext);
		RequestContext = new Workspace2(host, this, documentHost.Options, session);
		PromptModel = new PromptViewModel(LoggerExtensions.ResolveVariable(host.SystematicNode, "AIPromptEditor"), this, documentHost.RootPath, RequestContext, false);
	}

	public enum StepUpdateKind
	{
		/// <summary>
		/// The request is put back into the editor (its step was reverted or is being redone).
		/// </summary>
		Replace,
		/// <summary>
		/// The editor shows the scopes of a step that was applied again; the prompt is cleared.
		/// </summary>
		Restore,
		/// <summary>
		/// A step has finished: the prompt is cleared and the scopes that it pulled join the
		/// request's.
		/// </summary>
		Append,
	}

	/// <summary>
	/// What the session waits for from the user after a step.
	/// </summary>
	public enum ModalRequestType
	{
		/// <summary>
		/// The AI controls the IDE's debugger: its next step runs once the user lets it.
		/// </summary>
		IDEControlStep,
		/// <summary>
		/// The step pulled more context: the user goes on with it or ends the session.
		/// </summary>
		ContinuedTermination,
		/// <summary>
		/// The step asks for another one.
		/// </summary>
		Continue,
	}

	/// <summary>
	/// The number of steps that the session has done.
	/// </summary>
	public int StepCount => _Session.StepCount;

	/// <summary>
	/// Whether a step can be reverted.
	/// </summary>
	public bool CanGoBack => _Session.StepCount > 0;

	public AISessionState SessionState => _Session.SessionState;

	public bool IsRunning => !_Session.IsIdle();

	public StatusReport CurrentStatus => _Session.CurrentStatus;

	public ObroVex.Interfaces.ModelRunSummary RunSummary => _Session.RunSummary;

	public MultiStepProgress MultiStepProgress
	{
		get => _MultiStepProgress;
		set { _MultiStepProgress = value; OnPropertyChanged(nameof(MultiStepProgress)); }
	}

	/// <summary>
	/// The warning of the step that is shown (errors met while quoting the code); null for none.
	/// </summary>
	public string IncomingEditWarning
	{
		get => _IncomingEditWarning;
		set { _IncomingEditWarning = value; OnPropertyChanged(nameof(IncomingEditWarning)); }
	}

	/// <summary>
	/// Whether the session quotes whole files instead of the scopes' code (taken when the first
	/// step starts).
	/// </summary>
	public bool AlwaysQuoteFullFiles
	{
		get => _AlwaysQuoteFullFiles;
		set { _AlwaysQuoteFullFiles = value; OnPropertyChanged(nameof(AlwaysQuoteFullFiles)); }
	}

	/// <summary>
	/// The reply of the running step as the model streams it; null when no step runs.
	/// </summary>
	public ObservableTextBuffer ActiveAIModelRequest
	{
		get => _ActiveAIModelRequest;
		set { _ActiveAIModelRequest = value; OnPropertyChanged(nameof(ActiveAIModelRequest)); }
	}

	/// <summary>
	/// What the session waits for from the user; null when it waits for nothing.
	/// </summary>
	public ModalRequestType? ModalRequest
	{
		get => _ModalRequest;
		private set { _ModalRequest = value; OnPropertyChanged(nameof(ModalRequest)); }
	}

	/// <summary>
	/// Whether the progress of the step stays shown while the session waits, and whether the
	/// next step starts without the user's answer.
	/// </summary>
	public bool KeepProgressWhileWaiting { get; private set; }
	public bool CanContinueAutomatically { get; private set; }

	/// <summary>
	/// The step that is shown (-1: none) and the files that it changed.
	/// </summary>
	public int CurrentStepIndex => _CurrentStepIndex;
	public SavedAISession.LinearAIEditingStep CurrentStep => _CurrentStep;
	internal FileEditState[] ChangedFiles => _ChangedFiles;

	/// <summary>
	/// The files with AI changes outstanding.
	/// </summary>
	internal FileEditState[] ModifiedFiles => _Session.ModifiedFiles;

	/// <summary>
	/// Whether scopes added at the step are left out of the session's context: the step was
	/// reverted (it is past the session's last one).
	/// </summary>
	public bool IsStepExcluded(int step) => step > _Session.StepCount;

	public void OnSessionActivated()
	{
		SynchronizeState(RefreshFlags.State | RefreshFlags.Steps | RefreshFlags.Files | RefreshFlags.Summary | RefreshFlags.Progress | RefreshFlags.StepIndexChanged);
	}

	internal void ShowStep(int stepIndex, SavedAISession.LinearAIEditingStep step, FileEditState[] changedFiles)
	{
		_CurrentStepIndex = stepIndex;
		_CurrentStep = step;
		_ChangedFiles = changedFiles ?? new FileEditState[0];
		OnPropertyChanged(nameof(CurrentStepIndex));
		OnPropertyChanged(nameof(CurrentStep));
		OnPropertyChanged(nameof(ChangedFiles));
		SynchronizeState(RefreshFlags.StepIndexChanged);
	}

	/// <summary>
	/// Raises the changes of what the refreshed parts of the session show, and hands them to the
	/// request context.
	/// </summary>
	public void SynchronizeState(RefreshFlags flags)
	{
		if ((flags & RefreshFlags.State) != 0)
			OnPropertyChanged(nameof(SessionState));
		if ((flags & (RefreshFlags.Steps | RefreshFlags.StepIndexChanged)) != 0)
		{
			OnPropertyChanged(nameof(StepCount));
			OnPropertyChanged(nameof(CanGoBack));
		}
		if ((flags & RefreshFlags.Files) != 0)
			OnPropertyChanged(nameof(ModifiedFiles));
		if ((flags & RefreshFlags.Summary) != 0)
			OnPropertyChanged(nameof(RunSummary));
		if ((flags & RefreshFlags.Progress) != 0)
		{
			OnPropertyChanged(nameof(IsRunning));
			OnPropertyChanged(nameof(CurrentStatus));
		}
		RequestContext.OnStepStateChanged(flags);
	}

	/// <summary>
	/// Brings the editor in line with a step: its request back into the prompt (Replace), the
	/// scopes it was sent with (Restore), or, after it finished, the scopes that it pulled added to
	/// the request's (Append).
	/// </summary>
	public void SynchronizeAIEditorState(StepUpdateKind kind, ScopedAIEditingRequest request, SavedAISession.PostprocessingResults result, PulledScopeSummary pulledScopes, int toolCallCount, StepEventArgs args)
	{
		ModalRequest = null;
		if (request == null)
		{
			PromptModel.ClearPrompt();
			return;
		}

		switch (kind)
		{
			case StepUpdateKind.Replace:
				PromptModel.LoadSavedPrompt(request.OriginalUserPrompt, request.References, result);
				RequestContext.SetGuidelines(request.Guidelines);
				RequestContext.ApplyRequestSummary(request.Scopes, SummaryFlags.None, args);
				break;
			case StepUpdateKind.Restore:
				PromptModel.ClearPrompt();
				RequestContext.SetGuidelines(request.Guidelines);
				RequestContext.ApplyRequestSummary(request.Scopes, SummaryFlags.None, args);
				break;
			case StepUpdateKind.Append:
				PromptModel.ClearPrompt();
				var scopes = request.Scopes;
				if (pulledScopes?.DiscoveredScopes?.Length > 0)
				{
					// The primary scope stays; the auxiliary ones are the request's and the pulled.
					scopes.SecondaryScopes = (scopes.SecondaryScopes ?? new PersistentScope[0]).Concat(pulledScopes.DiscoveredScopes).ToArray();
					RequestContext.ApplyRequestSummary(scopes, SummaryFlags.PrimaryScope, args);
				}
				else
					RequestContext.ApplyRequestSummary(scopes, SummaryFlags.PrimaryScope | SummaryFlags.SecondaryScopes, args);
				break;
		}
	}

	/// <summary>
	/// Shows the files that the AI changed last: the first of them is brought to the front.
	/// </summary>
	public void RenderFreshestEdits()
	{
		SynchronizeState(RefreshFlags.Files);
		_Session.ModifiedFiles.FirstOrDefault()?.BringToFront();
	}

	/// <summary>
	/// Makes the session wait for the user after a step.
	/// </summary>
	public void EnterModalState(ModalRequestType type, bool keepProgressWhileWaiting, bool canContinueAutomatically)
	{
		KeepProgressWhileWaiting = keepProgressWhileWaiting;
		CanContinueAutomatically = canContinueAutomatically;
		if (!keepProgressWhileWaiting)
			MultiStepProgress = null;
		ModalRequest = type;
	}

	/// <summary>
	/// Clears what the view shows of the session that ended.
	/// </summary>
	public void ResetForNewSession()
	{
		MultiStepProgress = null;
		IncomingEditWarning = null;
		ActiveAIModelRequest = null;
		ModalRequest = null;
		_CurrentStepIndex = -1;
		_CurrentStep = null;
		_ChangedFiles = new FileEditState[0];
		PromptModel.ClearPrompt();
		OnSessionActivated();
	}
}
