/*
 * Runs a symbol search over one project first, then over further projects chosen by the fallback
 * mode, one project at a time, and collects each request's hits and relation records. The
 * constructor starts the first search at once. The caller then polls Advance, which waits on the
 * running query and copies its results into one SymbolSearchGroup per request. It then disposes
 * that query and starts the next project's search. When no projects remain, Advance writes
 * de-duplicated results into each Request and reports IsDone. Cancel may run on another thread, so
 * m_Lock guards the swap of the running query and its owning project.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CppProjectEngine.Settings;

/// <summary>
/// Runs one symbol search over the current project, then over fallback projects chosen by the
/// search mode, and merges the hits into each Request once the search is done.
/// </summary>
class ReferenceSearch
{
	/// <summary>
	/// The running query, or null between searches and after the search finishes or is cancelled;
	/// Advance and Cancel replace it under m_Lock.
	/// </summary>
	CppSession.TranslationUnitResult m_Index;
	/// <summary>
	/// Set once every project has been searched or Cancel ran; after that Advance only resolves
	/// results again.
	/// </summary>
	bool m_EOF;
	readonly SymbolSearchGroup[] m_Parts;
	readonly ProjectCodeSense m_Backend;
	readonly SearchMode m_SearchOptions;

	/// <summary>
	/// Paths still to search after the first project, built on the first Advance that needs them;
	/// m_NextFallbackProject indexes the next one to start.
	/// </summary>
	List<string> m_FallbackProjects;
	int m_NextFallbackProject;
	readonly CppLanguageServiceSettings.ProjectSearchMode m_FallbackMode;
	ProjectCodeSense m_CurrentBackend;
	/// <summary>
	/// Project whose query is producing hits; ToSearchHit stamps it into each Result, and it is
	/// cleared once that query's results are copied.
	/// </summary>
	ProjectCodeSense m_ResultOwner;
	public ProjectCodeSense Root => m_CurrentBackend;

	/// <summary>
	/// The requests that the search runs, in the order they were given.
	/// </summary>
	public Request[] Requests => m_Parts.Select(p => p.Spec).ToArray();
	readonly object m_Lock = new object();

	public ReferenceSearch(ProjectCodeSense backend, CppLanguageServiceSettings.ProjectSearchMode fallbackMode, SearchMode searchOptions, params Request[] parts)
	{
		// One group per request in the given order, because Advance reads query results by the
		// request's index.
		m_Parts = parts.Select(p => new SymbolSearchGroup(p)).ToArray();
		m_Backend = backend;
		m_SearchOptions = searchOptions;
		// The search starts right away, so a failed start throws from the constructor.
		m_Index = StartGlobSearch(backend);
		m_ResultOwner = backend;
		m_FallbackMode = fallbackMode;
	}

	public ReferenceSearch(ProjectCodeSense backend, CppLanguageServiceSettings.ProjectSearchMode fallbackMode, params Request[] parts)
		:this(backend, fallbackMode, default(SearchMode), parts)
	{}


	void BuildFallbackProjectList()
	{
		// Built once; later calls keep both the list and the m_NextFallbackProject position.
		if (m_FallbackProjects != null)
			return;

		m_FallbackProjects = new List<string>();
		string[] additionalProjects;

		switch (m_FallbackMode)
		{
			case CppLanguageServiceSettings.ProjectSearchMode.EntireSolution:
				additionalProjects = m_Backend.Host.GetProjectPaths();
				break;
			case CppLanguageServiceSettings.ProjectSearchMode.ReferencedProjects:
				// A null Project yields null here, which leaves the list empty as in
				// CurrentProject mode.
				additionalProjects = m_Backend.ProjectInfo.Project?.GetDependentProjectPaths();
				break;
			case CppLanguageServiceSettings.ProjectSearchMode.CurrentProject:
			default:
				additionalProjects = null;
				break;
		}

		if (additionalProjects != null)
			m_FallbackProjects.AddRange(additionalProjects);

		// Drops the first project, already searched, so it is not searched twice; the match is on
		// the exact path string.
		m_FallbackProjects.Remove(m_Backend.ProjectPath);
	}

	public string CurrentFileLabel
	{
		get
		{
			// m_NextFallbackProject is already one past the project being searched, so minus one
			// points at it; while the first project runs it is 0 and the label is empty.
			int idx = m_NextFallbackProject - 1;
			if (m_FallbackProjects == null || idx < 0 || idx >= m_FallbackProjects.Count)
				return "";
			// For example, a path ending in Lib.vcxproj gives "(Lib) ", which ProgressInfo puts
			// before its status text.
			return "(" + Path.GetFileNameWithoutExtension(m_FallbackProjects[idx]) + ") ";
		}
	}

	CppSession.TranslationUnitResult StartGlobSearch(ProjectCodeSense backend)
	{
		// Recorded before the query starts, so Root reports the project now being searched.
		m_CurrentBackend = backend;
		// Targets are passed in m_Parts order, which fixes the result index of each request; only
		// ReportProgress asks for an active progress state.
		var query = backend.SearchSymbols(m_SearchOptions == SearchMode.ReportProgress ? ActivityState.Active : ActivityState.None, m_Parts.Select(p => p.Spec.Target.ToQuery()), null);
		if (query == null)
			throw new Exception("Failed to start global symbol search operation");
		return query;
	}

	public ProgressInfo Advance(int minWaitMs)
	{
		if (!m_EOF)
		{
			var query = m_Index;
			if (query != null)
			{
				// The wait happens outside the lock, so Cancel is not blocked for minWaitMs.
				bool gotData = query.Contains2(minWaitMs);
				lock (m_Lock)
				{
					// Cancel replaced the query during the wait, so its results are dropped and
					// the caller gets a not-done ProgressInfo.
					if (m_Index != query)
						return default(ProgressInfo);
					if (!gotData)
						return new ProgressInfo(query.GetProgress(), CurrentFileLabel);
					bool overflow = false;
					for (int i = 0; i < m_Parts.Length; i++)
					{
						var part = m_Parts[i];
						// Result slot i belongs to the request at index i; an overflow marks that
						// request outdated but keeps the hits that came back.
						var Array = query.GetSymbols(i, out overflow);
						if (Array != null)
							part.Hits.AddRange(Array.Select(ToSearchHit));
						if (overflow)
							part.Spec.IsOutdated = true;
						if (part.Spec.IsSymbolKind)
						{
							// Records are 12 bytes each: kind at offset 0, target node at 4, source node at 8.
							// Buffers whose length is not a multiple of 12 are ignored.
							var raw = query.GetData(i);
							if (raw != null && raw.Length % 12 == 0)
							{
								// For example, a 36-byte buffer holds 3 records, and record 1
								// reads its kind from bytes 12–15, To from 16–19 and From from
								// 20–23.
								int count = raw.Length / 12;
								for (int j = 0; j < count; j++)
								{
									var record = new Relation()
										{ From = BitConverter.ToInt32(raw, j * 12 + 8), To = BitConverter.ToInt32(raw, j * 12 + 4), Kind = (EdgeKind)BitConverter.ToInt32(raw, j * 12) };
									// The dictionary works as a set, so a relation reported by
									// several projects is kept once.
									part.Records[record] = true;
								}
							}
						}
					}

					// The finished query is disposed before any next project starts, and the same
					// call then goes on to the fallback step.
					query.Dispose();
					m_Index = null;
					m_ResultOwner = null;
				}
			}

			// Fallback projects are searched while any request is not a file search or still has
			// no hits.
			if (m_Parts.FirstOrDefault(p => !p.Spec.IsFileKind || p.Hits.Count == 0) != null)
			{
				BuildFallbackProjectList();
				while (m_NextFallbackProject < m_FallbackProjects.Count)
				{
					// The post-increment moves past this path even when FindProject returns null,
					// so unknown projects are skipped.
					var backend = m_Backend.Host.FindProject(m_FallbackProjects[m_NextFallbackProject++]);
					if (backend != null)
					{
						var newIndex = StartGlobSearch(backend);
						lock (m_Lock)
						{
							m_Index = newIndex;
							m_ResultOwner = backend;
						}
						// Returns right after starting one project's search; later Advance calls
						// collect its results.
						return new ProgressInfo(m_Index.GetProgress(), CurrentFileLabel);
					}
				}
			}

			// Reached once the list is used up, which ends the search after the last fallback
			// project.
			m_EOF = true;
		}

		// Runs on every call once the search is done, so each Request's Results and Keys are
		// rewritten from the same groups.
		foreach (var p in m_Parts)
			p.Resolve();

		return new ProgressInfo() { IsDone = true };
	}


	/// <summary>
	/// Stops the running query and marks the search finished; errors from Release or Dispose are
	/// swallowed, and the next Advance resolves the hits gathered so far.
	/// </summary>
	public void Cancel()
	{
		lock (m_Lock)
		{
			if(m_Index != null)
			{
				try
				{
					m_Index.Release();
					m_Index.Dispose();
				}
				catch
				{
				}
				m_Index = null;
				m_EOF = true;
			}
		}
	}

	private Result ToSearchHit(CppSession.SymbolInfo symbol)
	{
		return new Result() { Location = symbol, CodeSense = m_ResultOwner };
	}

	public struct Query
	{
		public CppSession.SourceDescriptor Descriptor;
		public CursorCategory Category;
		public CppSession.SearchRequest[] Relations;

		public Request ToRequest(CppSession.IncludeEntry[] filters = null)
		{
			return new Request(this, filters);
		}

		public SymbolSearch.Query ToQuery()
		{
			return new SymbolSearch.Query { Target = Descriptor, Options = Category, Relations = Relations };
		}
	}

	public class Request
	{
		public Query Target;
		public CppSession.IncludeEntry[] Filters;
		public Result[] Results;
		public IEnumerable<Relation> Keys;
		public bool IsOutdated;
		public Action Completed;

		public Request(Query target, CppSession.IncludeEntry[] filters = null)
		{
			Target = target;
			Filters = filters;
		}

		/// <summary>
		/// The cursor categories of a query hold no file search, so no request ends the search
		/// before the fallback projects.
		/// </summary>
		public bool IsFileKind => false;

		/// <summary>
		/// Requests that carry relation nodes get their relation records decoded in Advance.
		/// </summary>
		public bool IsSymbolKind => Target.Relations != null;
	}

	/// <summary>
	/// Two hits count as the same when their Locations are equal, whatever project produced them;
	/// Distinct keeps the first, so hits from projects searched earlier win.
	/// </summary>
	private class SearchResultComparer : IEqualityComparer<Result>
	{
		public bool Equals(Result x, Result y)
		{
			return x.Location.Equals(y.Location);
		}

		public int GetHashCode(Result obj)
		{
			return obj.Location.GetHashCode();
		}
	}

	private class SymbolSearchGroup
	{
		public Request Spec;
		public List<Result> Hits = new List<Result>();
		public Dictionary<Relation, bool> Records = new Dictionary<Relation, bool>();

		public SymbolSearchGroup(Request spec)
		{
			Spec = spec;
		}

		public void Resolve()
		{
			// When no project produced a hit, the request's filter entries become results with a
			// null CodeSense.
			if (Hits.Count == 0)
			{
				foreach (var g in Spec.Filters.EnsureNotNull())
					Hits.Add(new Result() { Location = new CppSession.SymbolInfo() { Line = g.Line, Name = g.File, Flags = g.Flags }, CodeSense = null });
			}
			Spec.Results = Hits.Distinct(new SearchResultComparer()).ToArray();
			// Keys is the dictionary's live key view, not a copy.
			Spec.Keys = Records.Keys;
		}
	}

	public struct ProgressInfo
	{
		public bool IsDone;
		public CppSession.TranslationUnitResult.ProgressInfo Progress;
		/// <summary>
		/// Fraction is the completed share from 0 to 1, or -1 when it can't be computed.
		/// </summary>
		public double Fraction;
		public string Text;
		public string Details;

		public ProgressInfo(CppSession.TranslationUnitResult.ProgressInfo progress, string prefix)
		{
			Progress = progress;
			IsDone = false;
			// For example, Done 3 of Total 4 gives 0.75, while a zero Total or a Done that has
			// reached Total gives -1.
			if (progress.Total != 0 && progress.Done < progress.Total)
				Fraction = (double)progress.Done / progress.Total;
			else
				Fraction = -1;

			Text = null;
			switch (progress.Phase)
			{
				case CppEngine.SymbolSearchPhase.sspAccessingCache:
					Text = "Reading cache...";
					break;
				case CppEngine.SymbolSearchPhase.sspBuildingFiles:
					if (string.IsNullOrEmpty(progress.File))
						Text = "Building files...";
					else
						Text = "Building " + Path.GetFileName(progress.File) + " ...";
					break;
				case CppEngine.SymbolSearchPhase.sspUpdatingCache:
					if (string.IsNullOrEmpty(progress.File))
						Text = "Updating cache...";
					else
						Text = "Caching " + Path.GetFileName(progress.File) + " ...";
					break;
				case CppEngine.SymbolSearchPhase.sspCheckingNonCachedFiles:
					if (string.IsNullOrEmpty(progress.File))
						Text = "Finalizing...";
					else
						Text = "Checking " + Path.GetFileName(progress.File) + " ...";
					break;
				case CppEngine.SymbolSearchPhase.sspUpdatingGFT:
					// Shows progress.File itself rather than a file name when it is set.
					Text = progress.File ?? "Updating global file table";
					break;
				default:
					Text = "Loading...";
					break;
			}

			if (Text != null)
				Text = prefix + Text;

			Details = progress.Message;
		}
	}

	/// <summary>
	/// A relation found by a relation search: From and To index the nodes the search was given.
	/// </summary>
	public struct Relation
	{
		public int From;
		public int To;
		public EdgeKind Kind;
	}

	public struct Result
	{
		public CppSession.SymbolInfo Location;
		public ProjectCodeSense CodeSense;
	}
}
