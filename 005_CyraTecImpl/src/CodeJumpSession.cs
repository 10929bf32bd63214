using System;
using System.Collections.Generic;

/// <summary>
/// Gathers pending symbol searches for one jump request and runs them as a single batched lookup.
/// </summary>
class CodeJumpSession
{
	public readonly CodeJumpsController.CodeJumpSearch Host;
	CodeSenseBackend m_Backend;

	public bool HasHost
	{
		get { return Host != null; }
	}

	/// <summary>
	/// Idle means nothing is queued; m_PendingObjects is never filled in this class.
	/// </summary>
	public bool IsIdle
	{
		get { return m_PendingSearches.Count == 0 && m_PendingObjects.Count == 0; }
	}

	List<GlobalSymbolSearch.SearchSpec> m_PendingSearches = new List<GlobalSymbolSearch.SearchSpec>();
	List<object> m_PendingObjects = new List<object>();
	List<Action> m_CompletionHandlers = new List<Action>();

	public CodeJumpSession(CodeJumpsController.CodeJumpSearch host)
	{
		Host = host;
		if (host != null)
			host.QueueSearchResults(this);
	}

	public void Cancel2()
	{
		if (Host != null)
			Host.Cancel();
	}

	public void Fail(Exception ex)
	{
		if (Host != null)
			Host.SetError(ex);
	}

	public void RunLookup(CodeJumpsController controller, ContextLogger.ILogContext log)
	{
		if (m_PendingSearches.Count == 0)
			return;

		CodeSenseBackend backend = m_Backend;
		// Register must be called before RunLookup; only the backend from the last Register call
		// is used.
		if (backend == null)
			throw new Exception("No project backend registered for CodeJumps lookup.");

		log.Info2(string.Format("Running CodeJumps lookup for {0} global objects.", m_PendingSearches.Count));
		MultiFileSearchOptions options = HasHost ? MultiFileSearchOptions.ReportProgress : MultiFileSearchOptions.Default;

		GlobalSymbolSearch search = new GlobalSymbolSearch(backend, backend.Plugin.Settings.Indexing.Search.CodeJumpScope, options, m_PendingSearches.ToArray());
		while (true)
		{
			if (Host != null && Host.IsCancelled)
			{
				log.Info2("CodeJumps lookup was canceled.");
				search.Cancel();
				return;
			}

			// Once the popup goes to the background, the live search is handed to the Find
			// References window and polling stops here.
			if (Host != null && Host.IsBackground)
			{
				log.Info2("CodeJumps popup closed. Lookup status will be shown in the 'Find references' window...");
				BackgroundTaskQueue.Enqueue(() =>
				{
					bool activate = Host.context.Plugin.Settings.CodeJumps.ActivateSymbolFindWindow;
					Host.context.Plugin.Telemetry.ShowSearchResults(Host.context, search, default(SearchTargetKind), null, true, activate);
				}, false);
				return;
			}

			GlobalSymbolSearch.SearchProgress status = search.Advance(500);
			if (status.IsDone)
			{
				log.Info2("CodeJumps lookup has completed.");
				return;
			}

			if (Host != null)
				Host.ReportCacheProgress(status);
		}
	}

	/// <summary>
	/// Host.FinishSearch runs before the completion handlers, in the order they were registered.
	/// </summary>
	public void Complete()
	{
		if (Host != null)
			Host.FinishSearch();
		foreach (Action handler in m_CompletionHandlers)
			handler();
	}

	public void Register(CodeSenseBackend backend, GlobalSymbolSearch.SearchSpec search)
	{
		m_Backend = backend;
		m_PendingSearches.Add(search);
	}

	public void OnComplete(Action handler)
	{
		m_CompletionHandlers.Add(handler);
	}
}
