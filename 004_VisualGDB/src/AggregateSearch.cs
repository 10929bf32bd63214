using System;
using System.Collections.Generic;
using CppProjectEngine.Settings;

/// <summary>
/// Gathers pending symbol searches for one jump request and runs them as a single batched lookup.
/// </summary>
class AggregateSearch
{
	public readonly CodeJumpsService.CodeJumpsSearch Host;
	ProjectCodeSense m_Backend;

	/// <summary>
	/// Set when an explicit search (a popup) drives this lookup; label targets then refresh only
	/// when their text is stale.
	/// </summary>
	public bool UpdatesLabels
	{
		get { return Host != null; }
	}

	/// <summary>
	/// Idle means nothing is queued; m_PendingObjects is never filled in this class.
	/// </summary>
	public bool IsEmpty
	{
		get { return m_PendingSearches.Count == 0 && m_PendingObjects.Count == 0; }
	}

	List<ReferenceSearch.Request> m_PendingSearches = new List<ReferenceSearch.Request>();
	List<object> m_PendingObjects = new List<object>();
	List<Action> m_CompletionHandlers = new List<Action>();

	public AggregateSearch(CodeJumpsService.CodeJumpsSearch host)
	{
		Host = host;
		if (host != null)
			host.QueueRequests(this);
	}

	public void Cancel()
	{
		if (Host != null)
			Host.Cancel();
	}

	public void SetError(Exception ex)
	{
		if (Host != null)
			Host.SetError(ex);
	}

	public void Run(CodeJumpsService controller)
	{
		ILogger log = controller.Logger;
		if (m_PendingSearches.Count == 0)
			return;

		ProjectCodeSense backend = m_Backend;
		// AddRequest must be called before Run; only the project from the last AddRequest call
		// is used.
		if (backend == null)
			throw new Exception("No project backend registered for CodeJumps lookup.");

		log.Log(string.Format("Running CodeJumps lookup for {0} global objects.", m_PendingSearches.Count), Constants.Info);
		SearchMode options = UpdatesLabels ? SearchMode.ReportProgress : SearchMode.Default;

		ReferenceSearch search = new ReferenceSearch(backend, backend.Host.Settings.Indexing.Search.CodeJumpScope, options, m_PendingSearches.ToArray());
		while (true)
		{
			if (Host != null && Host.IsCancelRequested)
			{
				log.Log("CodeJumps lookup was canceled.", Constants.Info);
				search.Cancel();
				return;
			}

			// Once the popup goes to the background, the live search is handed to the Find
			// References window and polling stops here.
			if (Host != null && Host.IsBackground)
			{
				log.Log("CodeJumps popup closed. Lookup status will be shown in the 'Find references' window...", Constants.Info);
				backend.Host.RunInBackground(() =>
				{
					bool activate = backend.Host.Settings.CodeJumps.ActivateSymbolFindWindow;
					backend.Host.Navigator.ShowSearchResults(backend, search, default(SymbolInfo), null, true, activate);
				});
				return;
			}

			ReferenceSearch.ProgressInfo status = search.Advance(500);
			if (status.IsDone)
			{
				log.Log("CodeJumps lookup has completed.", Constants.Info);
				return;
			}

			if (Host != null)
				Host.SetCacheProgress(status);
		}
	}

	/// <summary>
	/// Host.CompleteSearch runs before the completion handlers, in the order they were registered.
	/// </summary>
	public void Complete()
	{
		if (Host != null)
			Host.CompleteSearch();
		foreach (Action handler in m_CompletionHandlers)
			handler();
	}

	public void AddRequest(ProjectCodeSense backend, ReferenceSearch.Request search)
	{
		m_Backend = backend;
		m_PendingSearches.Add(search);
	}

	public void AddCompletionHandler(Action handler)
	{
		m_CompletionHandlers.Add(handler);
	}
}
