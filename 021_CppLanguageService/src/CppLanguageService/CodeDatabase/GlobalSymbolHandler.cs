using System;
using CppProjectEngine.CodeExplorer;

namespace CppLanguageService
{
	/// <summary>
	/// STAND-IN at the boundary of the code-database engine (no part holds it): the client of the
	/// engine's global symbol list that GlobalSymbolLookup pages through. The engine builds the list
	/// from the projects' symbol caches and answers filter, expand and page requests; this stand-in
	/// has no engine behind it, so its list is empty: no entry matches, every page is empty and a
	/// name maps to no entry (uint.MaxValue).
	/// </summary>
	public class GlobalSymbolHandler : IDisposable
	{
		/// <summary>
		/// One row of the global symbol list.
		/// </summary>
		public class Entry
		{
			public uint ID;
			public string FQN;
			public TokenKind Kind;
			public int Level;
			public CppLanguageServiceExpandStatus ExpandStatus;

			public TokenKind GetKind() => Kind;
			public int GetLevel() => Level;
			public CppLanguageServiceExpandStatus GetExpandStatus() => ExpandStatus;
		}

		/// <summary>
		/// A page of entries as the engine sends it (see QueryEntries).
		/// </summary>
		public class EntryBatch
		{
			public Entry[] Entries = new Entry[0];
		}

		public struct EntryLocation
		{
			public string File;
			public int Line;
		}

		public struct MatchResult
		{
			public int MatchCount;
			/// <summary>
			/// The index of the requested entry among the matches; uint.MaxValue when it is not among them.
			/// </summary>
			public uint TopEntryIndex;
		}

		public class ListUpdateStats
		{
			/// <summary>
			/// Entries loaded from the saved list; 0 when the list was built anew.
			/// </summary>
			public int EntryCount;
			public long TotalSolutionEntriesCount;
			public TimeSpan ExportDuration, SortDuration, IndexBuildDuration, SerializeDuration;
		}

		string[] _GlobalFilters = new string[0];
		bool _ShowSymbolsWithoutDefinition, _FilterIgnoresArgs;
		bool _Disposed;

		public ListUpdateStats UpdateUnderlyingList() => new ListUpdateStats();

		public CppLanguageServiceRequestStats GetCurrentStats() => new CppLanguageServiceRequestStats { ReachedStart = true, ReachedEnd = true };

		public GlobalSymbolState UpdateState() => new GlobalSymbolState(_Disposed ? GlobalSymbolState.DatabaseState.Failed : GlobalSymbolState.DatabaseState.UpToDate, null);

		public void SetGlobalFilters(string[] filters) => _GlobalFilters = filters ?? new string[0];
		public void SetShowSymbolsWithoutDefinition(bool show) => _ShowSymbolsWithoutDefinition = show;
		public void SetFilterIgnoresArgs(bool ignoreArgs) => _FilterIgnoresArgs = ignoreArgs;

		public MatchResult MatchEntries(string filter, TokenKind[] enabledKinds, uint topEntryId, int options) => new MatchResult { MatchCount = 0, TopEntryIndex = uint.MaxValue };

		/// <summary>
		/// Returns the serialized EntryBatch of the page (empty: no entries).
		/// </summary>
		public byte[] QueryEntries(QueryOrigin origin, int offset, int count, ref CppLanguageServiceRequestStats stats)
		{
			stats = GetCurrentStats();
			return new byte[0];
		}

		/// <summary>
		/// Returns the serialized SemanticSearch.SemanticSearchMatch[] (empty: nothing found).
		/// </summary>
		public byte[] MatchSymbols(string pattern, int maxResults, uint options, SymbolReference2[] queries) => new byte[0];

		public void SetItemExpanded(uint id, bool expanded, bool expandParents) { }

		public EntryLocation GetEntryLocation(uint id) => default(EntryLocation);

		public uint FullyQualifiedNameToEntryID(string fullyQualifiedName) => uint.MaxValue;

		public void CancelRequests() { }
		public void CancelCurrentSearch() { }

		public void Dispose() => _Disposed = true;
	}
}
