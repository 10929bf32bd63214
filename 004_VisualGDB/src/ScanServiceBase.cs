using System;

/// <summary>
/// The background scan of the workspace's sources for tracepoint tags, as the tracepoint list
/// follows it: the tracepoints found so far, the progress of the scan, and a rescan on request.
/// ItemListUpdated is raised on the GUI thread each time the found tracepoints change.
/// </summary>
public abstract class ScanServiceBase
{
	public abstract ITagSource[] FoundTracepoints { get; }

	/// <summary>
	/// The progress of the running scan, as the tool windows show it.
	/// </summary>
	public abstract Configuration2 IndexingTaskContainer { get; }

	/// <summary>
	/// Scans the sources again; force scans files whose timestamps did not change too.
	/// </summary>
	public abstract void RequestRescan(bool force);

	public event Action ItemListUpdated;

	protected void OnItemListUpdated() => ItemListUpdated?.Invoke();
}
