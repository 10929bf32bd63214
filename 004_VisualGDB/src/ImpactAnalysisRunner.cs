using System.Collections.Generic;
using System.Linq;
using MeldeTia;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Interfaces;

/// <summary>
/// Looks for the other places that the symbols changed by an AI step's edits stand in (the
/// edit-impact analysis that a template asks for): each changed symbol is searched by name through
/// the IDE's symbol search, and the files outside the step's snippets where it was found are
/// reported on the step's progress, so that the user sees which other code the edit may affect.
/// </summary>
internal class ImpactAnalysisRunner
{
	readonly SessionBase _Session;
	readonly List<ActionStore.StoredAction> _Actions;
	readonly Document[] _Outgoing;

	public ImpactAnalysisRunner(SessionBase session, List<ActionStore.StoredAction> actions, Document[] outgoing)
	{
		_Session = session;
		_Actions = actions;
		_Outgoing = outgoing;
	}

	/// <summary>
	/// The files found for each changed symbol's name; empty without the IDE's symbol search.
	/// </summary>
	public Dictionary<string, DocumentPath[]> Run(string[] replyLines, UiDispatcher.BackgroundTask task, int step)
	{
		var result = new Dictionary<string, DocumentPath[]>();
		var provider = _Session.Host.ErrorSetProvider;
		if (provider == null)
			return result;

		var sentFiles = new HashSet<DocumentPath>(_Outgoing.Where(d => d.Source != null).Select(d => d.Source.Path));
		var context = new BackgroundTaskCancellation(task);
		foreach (var name in _Actions.Select(a => a.Id.RawName).Where(n => !string.IsNullOrEmpty(n)).Distinct())
		{
			if (task.CancelRequested)
				break;

			var found = new List<DocumentPath>();
			using (var search = provider.CreateSession(new DocumentOpenRequest(default(DocumentPath), name, SearchScope.Symbols)))
			{
				search.SymbolFound += s =>
				{
					if (s is SymbolLocation2.SymbolEntry entry && entry.DisplayName == name && !sentFiles.Contains(entry.File))
						lock (found)
							if (!found.Contains(entry.File))
								found.Add(entry.File);
				};
				search.FindMatch(context);
			}
			if (found.Count > 0)
				result[name] = found.ToArray();
		}

		if (result.Count > 0)
			task.ReportProgress(new StatusReport(StatusReportType.Warning, "The edited symbols are also used in " + string.Join(", ", result.Values.SelectMany(f => f).Distinct().Select(f => f.FileName)), null));
		return result;
	}
}
