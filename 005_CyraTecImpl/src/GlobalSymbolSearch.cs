using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CppLanguageService;
using CppProjectEngine.Settings;

/// <summary>
/// Runs one symbol search over the current project, then over fallback projects chosen by the
/// search mode, and merges the hits into each SearchSpec once the search is done.
/// </summary>
class GlobalSymbolSearch
{
	SourceFileUtils.SymbolSearchOperation m_Index;
	bool m_EOF;
	readonly SymbolSearchGroup[] m_Parts;
	readonly CodeSenseBackend m_Backend;
	readonly MultiFileSearchOptions m_SearchOptions;

	List<string> m_FallbackProjects;
	int m_NextFallbackProject;
	readonly CppLanguageServiceSettings.ProjectSearchMode m_FallbackMode;
	CodeSenseBackend m_CurrentBackend;
	/// <summary>
	/// Backend stamped onto each hit as it is converted, so the hits in a batch point at the
	/// project that produced them.
	/// </summary>
	CodeSenseBackend m_ResultOwner;
	public CodeSenseBackend Root => m_CurrentBackend;
	readonly object m_Lock = new object();

	public GlobalSymbolSearch(CodeSenseBackend backend, CppLanguageServiceSettings.ProjectSearchMode fallbackMode, MultiFileSearchOptions searchOptions, params SearchSpec[] parts)
	{
		m_Parts = parts.Select(p => new SymbolSearchGroup(p)).ToArray();
		m_Backend = backend;
		m_SearchOptions = searchOptions;
		m_Index = StartGlobSearch(backend);
		m_ResultOwner = backend;
		m_FallbackMode = fallbackMode;
	}

	public GlobalSymbolSearch(CodeSenseBackend backend, CppLanguageServiceSettings.ProjectSearchMode fallbackMode, params SearchSpec[] parts)
		:this(backend, fallbackMode, default(MultiFileSearchOptions), parts)
	{}


	/// <summary>
	/// Built at most once per search. The current project is removed from the list so that it is
	/// not searched twice.
	/// </summary>
	void BuildFallbackProjectList()
	{
		if (m_FallbackProjects != null)
			return;

		m_FallbackProjects = new List<string>();
		string[] additionalProjects;

		switch (m_FallbackMode)
		{
			case CppLanguageServiceSettings.ProjectSearchMode.AllProjectsInSolution:
				additionalProjects = m_Backend.Plugin.ProjectManager.GetProjectPaths();
				break;
			case CppLanguageServiceSettings.ProjectSearchMode.CurrentProjectAndItsReferences:
				additionalProjects = m_Backend.GetDependencyFiles();
				break;
			case CppLanguageServiceSettings.ProjectSearchMode.CurrentProject:
			default:
				additionalProjects = null;
				break;
		}

		if (additionalProjects != null)
			m_FallbackProjects.AddRange(additionalProjects);

		m_FallbackProjects.Remove(m_Backend.ProjectFile);
	}

	public string CurrentFileLabel
	{
		get
		{
			// m_NextFallbackProject is advanced before the search starts, so the project being
			// searched right now sits one index behind it.
			int idx = m_NextFallbackProject - 1;
			if (m_FallbackProjects == null || idx < 0 || idx >= m_FallbackProjects.Count)
				return "";
			return "(" + Path.GetFileNameWithoutExtension(m_FallbackProjects[idx]) + ") ";
		}
	}

	/// <summary>
	/// Throws rather than returning null, so Advance never has to handle a missing operation right
	/// after switching projects.
	/// </summary>
	SourceFileUtils.SymbolSearchOperation StartGlobSearch(CodeSenseBackend backend)
	{
		m_CurrentBackend = backend;
		var query = backend.SearchSymbols(m_SearchOptions, m_Parts.Select(p => p.Spec));
		if (query == null)
			throw new Exception("Failed to start global symbol search operation");
		return query;
	}

	/// <summary>
	/// Call this repeatedly until IsDone is true. Each call either reports progress, collects the
	/// results of the finished operation, or starts the next fallback project.
	/// </summary>
	public SearchProgress Advance(int minWaitMs)
	{
		if (!m_EOF)
		{
			var query = m_Index;
			if (query != null)
			{
				// The wait happens outside the lock so that Cancel can run while we are blocked.
				bool gotData = query.WaitForData(minWaitMs);
				lock (m_Lock)
				{
					// Cancel or a project switch replaced the operation during the wait, so these
					// results are discarded.
					if (m_Index != query)
						return default(SearchProgress);
					if (!gotData)
						return new SearchProgress(query.GetProgress(), CurrentFileLabel);
					bool overflow = false;
					for (int i = 0; i < m_Parts.Length; i++)
					{
						var part = m_Parts[i];
						// Hits from earlier projects stay in the list. Results from every project
						// searched are appended to them.
						var Array = query.GetResults(i, ref overflow);
						if (Array != null)
							part.Hits.AddRange(Array.Select(ToSearchHit));
						if (overflow)
							part.Spec.IsPartial = true;
						if (part.Spec.IsSymbolKind)
						{
							// Records are 12 bytes each: kind at offset 0, column at 4, line at 8.
							// Buffers whose length is not a multiple of 12 are ignored.
							var raw = query.GetRawData(0);
							if (raw != null && raw.Length % 12 == 0)
							{
								int count = raw.Length / 12;
								for (int j = 0; j < count; j++)
								{
									var record = new SymbolRecord()
										{ Line = BitConverter.ToInt32(raw, j * 12 + 8), Column = BitConverter.ToInt32(raw, j * 12 + 4), Kind = (SymbolRecordKind)BitConverter.ToInt32(raw, j * 12) };
									part.Records[record] = true;
								}
							}
						}
					}

					query.Dispose();
					m_Index = null;
					m_ResultOwner = null;
				}
			}

			// Fallback projects are tried unless every part is a file search that already has
			// hits.
			if (m_Parts.FirstOrDefault(p => !p.Spec.IsFileKind || p.Hits.Count == 0) != null)
			{
				BuildFallbackProjectList();
				while (m_NextFallbackProject < m_FallbackProjects.Count)
				{
					var backend = m_Backend.Plugin.ProjectManager.GetBackendByPath(m_FallbackProjects[m_NextFallbackProject++], false) as CodeSenseBackend;
					if (backend != null)
					{
						var newIndex = StartGlobSearch(backend);
						lock (m_Lock)
						{
							m_Index = newIndex;
							m_ResultOwner = backend;
						}
						// Returns right after starting a fallback search. Its results are
						// collected on a later call.
						return new SearchProgress(m_Index.GetProgress(), CurrentFileLabel);
					}
				}
			}

			m_EOF = true;
		}

		// This runs on every call after the end, so calling again rebuilds Spec.Hits and Spec.Keys
		// from the same data.
		foreach (var p in m_Parts)
			p.Resolve();

		return new SearchProgress() { IsDone = true };
	}


	public void Cancel()
	{
		lock (m_Lock)
		{
			if(m_Index != null)
			{
				try
				{
					m_Index.Abort();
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

	private SearchHit ToSearchHit(SourceFileUtils.SymbolMatch symbol)
	{
		return new SearchHit() { Symbol = symbol, Owner = m_ResultOwner };
	}

	public struct SearchTarget
	{
		public SourceFileUtils.SymbolSource Source;
		public SymbolKind Kind;
		public SourceFileUtils.SymbolTag[] Tags;

		public SearchSpec ToSpec(SourceFileUtils.ReferenceLocation[] filters = null)
		{
			return new SearchSpec(this, filters);
		}
	}

	public class SearchSpec
	{
		public SearchTarget Target;
		public SourceFileUtils.ReferenceLocation[] Filters;
		public SearchHit[] Hits;
		public IEnumerable<SymbolRecord> Keys;
		public bool IsPartial;
		public Action Callback;

		public SearchSpec(SearchTarget target, SourceFileUtils.ReferenceLocation[] filters = null)
		{
			Target = target;
			Filters = filters;
		}

		public bool IsFileKind => Target.Kind == SymbolKind.File;

		public bool IsSymbolKind => Target.Kind == SymbolKind.Symbol;
	}

	private class SearchResultComparer : IEqualityComparer<SearchHit>
	{
		public bool Equals(SearchHit x, SearchHit y)
		{
			return x.Symbol.Equals(y.Symbol);
		}

		public int GetHashCode(SearchHit obj)
		{
			return obj.Symbol.GetHashCode();
		}
	}

	private class SymbolSearchGroup
	{
		public SearchSpec Spec;
		public List<SearchHit> Hits = new List<SearchHit>();
		public Dictionary<SymbolRecord, bool> Records = new Dictionary<SymbolRecord, bool>();

		public SymbolSearchGroup(SearchSpec spec)
		{
			Spec = spec;
		}

		/// <summary>
		/// When nothing was found, the filter locations become the hits, with no owner. Duplicates
		/// are removed by symbol only, ignoring the owner.
		/// </summary>
		public void Resolve()
		{
			if (Hits.Count == 0)
			{
				foreach (var g in Spec.Filters.EnsureNotNull())
					Hits.Add(new SearchHit() { Symbol = new SourceFileUtils.SymbolMatch() { Line = g.Line, Document = g.Document }, Owner = null });
			}
			Spec.Hits = Hits.Distinct(new SearchResultComparer()).ToArray();
			Spec.Keys = Records.Keys;
		}
	}

	public struct SearchProgress
	{
		public bool IsDone;
		public SourceFileUtils.SymbolSearchOperation.SymbolSearchProgress Progress;
		public double Fraction;
		public string Message;
		public string Details;

		public SearchProgress(SourceFileUtils.SymbolSearchOperation.SymbolSearchProgress progress, string prefix)
		{
			Progress = progress;
			IsDone = false;
			// -1 means no fraction is known, either because the total is zero or because the
			// completed count has reached the total.
			if (progress.Total != 0 && progress.Completed < progress.Total)
				Fraction = (double)progress.Completed / progress.Total;
			else
				Fraction = -1;

			Message = null;
			switch (progress.Phase)
			{
				case CppEngine.SymbolSearchPhase.ReadingCache:
					Message = "Reading cache...";
					break;
				case CppEngine.SymbolSearchPhase.Building:
					if (string.IsNullOrEmpty(progress.FileName))
						Message = "Building files...";
					else
						Message = "Building " + Path.GetFileName(progress.FileName) + " ...";
					break;
				case CppEngine.SymbolSearchPhase.UpdatingCache:
					if (string.IsNullOrEmpty(progress.FileName))
						Message = "Updating cache...";
					else
						Message = "Caching " + Path.GetFileName(progress.FileName) + " ...";
					break;
				case CppEngine.SymbolSearchPhase.Finalizing:
					if (string.IsNullOrEmpty(progress.FileName))
						Message = "Finalizing...";
					else
						Message = "Checking " + Path.GetFileName(progress.FileName) + " ...";
					break;
				case CppEngine.SymbolSearchPhase.UpdatingGlobalFileTable:
					// In this phase the file name itself is shown as the message, with no prefix
					// text added.
					Message = progress.FileName ?? "Updating global file table";
					break;
				default:
					Message = "Loading...";
					break;
			}

			if (Message != null)
				Message = prefix + Message;

			Details = IncludePathHelper.Describe(progress.Location);
		}
	}

	public struct SymbolRecord
	{
		public int Line;
		public int Column;
		public SymbolRecordKind Kind;
	}

	public struct SearchHit
	{
		public SourceFileUtils.SymbolMatch Symbol;
		public CodeSenseBackend Owner;
	}
}
