using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Text;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Tools;

/// <summary>
/// Shows the reference searches of the code sense (PathUtilities2.Navigator) in the host's symbol
/// results window (ICppProjectServiceHost.DisplayReferenceSearchOperation): the window presents the
/// search while the calling (background) thread runs it to its end. A definition search opens its single
/// result; a request that found nothing runs its Completed handler instead.
/// </summary>
class NavigationManager
{
	readonly PathUtilities2 _Host;

	public NavigationManager(PathUtilities2 host)
	{
		_Host = host;
	}

	/// <summary>
	/// A search moved from a CodeJumps popup to the results window; it goes to the front only when
	/// activate is set.
	/// </summary>
	public void ShowSearchResults(ProjectCodeSense project, ReferenceSearch search, SymbolInfo symbol, ReferenceSearch.Request request, bool addAllToTree, bool activate)
	{
		ResultCategory flags = ResultCategory.Symbol | ResultCategory.GroupByDocument;
		if (!addAllToTree)
			flags |= ResultCategory.OpenSingleReferenceOnFinish;
		Present(project, search, symbol, request, flags, activate ? ReferenceSearchWindow.ActivationReason.ShowResults : ReferenceSearchWindow.ActivationReason.Default);
	}

	/// <summary>
	/// A definition search: unless addAllToTree is set, a single definition found is opened at once.
	/// </summary>
	public void ShowDefinition(ProjectCodeSense project, ReferenceSearch search, SymbolInfo symbol, ReferenceSearch.Request request, ReferenceSearchWindow.ActivationReason reason, bool addAllToTree)
	{
		ResultCategory flags = ResultCategory.Symbol;
		if (!addAllToTree)
			flags |= ResultCategory.OpenSingleReferenceOnFinish;
		Present(project, search, symbol, request, flags, reason);
	}

	void Present(ProjectCodeSense project, ReferenceSearch search, SymbolInfo symbol, ReferenceSearch.Request request, ResultCategory flags, ReferenceSearchWindow.ActivationReason reason)
	{
		SearchResults results = new SearchResults(project, search, symbol, flags);
		// The window is brought up on the main thread, while this (background) thread runs the
		// search that the window polls.
		if (_Host.Services != null)
			_Host.RunOnMainThread(() => _Host.Services.DisplayReferenceSearchOperation(results, null, reason));
		results.Run();

		if (request != null && (request.Results == null || request.Results.Length == 0))
			request.Completed?.Invoke();
	}

	/// <summary>
	/// One reference search as the results window reads it: its progress while it runs, then its
	/// results, each quoted from its line.
	/// </summary>
	class SearchResults : ISearchProvider
	{
		readonly ProjectCodeSense _Project;
		readonly ReferenceSearch _Search;
		readonly SymbolInfo _Symbol;
		readonly ResultCategory _Flags;
		readonly List<ISearchResult> _Results = new List<ISearchResult>();
		volatile bool _InProgress = true;
		StatusReport _Status;

		public SearchResults(ProjectCodeSense project, ReferenceSearch search, SymbolInfo symbol, ResultCategory flags)
		{
			_Project = project;
			_Search = search;
			_Symbol = symbol;
			_Flags = flags;
		}

		public string Name => _Symbol.Name != null ? Localizer.Format(_Symbol.Name, MemberFlags.Qualified) : "Find references";

		public ResultCategory SortFlags => _Flags;

		public bool IsInProgress => _InProgress;

		public event EventHandler Finished;

		public StatusReport Status => _InProgress ? _Status : null;

		/// <summary>
		/// Advances the search until it is done, then publishes the results of all its requests.
		/// A failure ends the search with the error as its status.
		/// </summary>
		public void Run()
		{
			try
			{
				while (true)
				{
					ReferenceSearch.ProgressInfo progress = _Search.Advance(500);
					if (progress.IsDone)
						break;
					_Status = new StatusReport(progress.Text, progress.Fraction);
				}

				IResultDetails target = _Symbol.Name != null ? new SymbolDetails(_Symbol) : null;
				var results = _Search.Requests.SelectMany(r => r.Results ?? new ReferenceSearch.Result[0])
					.Select(r => new SearchResult(r.CodeSense ?? _Project, r.Location, target)).ToArray();
				lock (_Results)
					_Results.AddRange(results);
			}
			catch (Exception ex)
			{
				_Status = new StatusReport(ex);
				_Project.Host.ReportException(ex, "while searching for references");
			}
			finally
			{
				_InProgress = false;
				Finished?.Invoke(this, EventArgs.Empty);
			}
		}

		public ISearchResult[] GetAccumulatedReferences(ref int fetchedCount)
		{
			lock (_Results)
			{
				if (fetchedCount >= _Results.Count)
					return null;
				int start = fetchedCount;
				fetchedCount = _Results.Count;
				return _Results.Skip(start).ToArray();
			}
		}
	}

	/// <summary>
	/// A found location; its line is read from the file when it is first quoted.
	/// </summary>
	class SearchResult : ISearchResult, IDocumentSource3
	{
		readonly ProjectCodeSense _Project;
		readonly CppSession.SymbolInfo _Location;
		readonly IResultDetails _Target;
		SourceLine2? _Line;

		public SearchResult(ProjectCodeSense project, CppSession.SymbolInfo location, IResultDetails target)
		{
			_Project = project;
			_Location = location;
			_Target = target;
		}

		public Enum IconType => _Location.Kind;

		public IDocumentSource3 Document => this;

		public DocumentPath Path => _Project.Host.MakeDocumentPath(_Location.Name);

		public DateTime LastEdited => File.Exists(_Location.Name) ? File.GetLastWriteTime(_Location.Name) : default(DateTime);

		/// <summary>
		/// The engine reports a location as an offset into the file (CppSession.SymbolInfo.Line).
		/// </summary>
		public SourceCoordinates Location
		{
			get
			{
				SourceLine2 line = Line;
				return new SourceCoordinates(line.Line, Math.Max(line.Column, 0));
			}
		}

		public IResultDetails Target => _Target;

		SourceLine2 Line
		{
			get
			{
				if (_Line == null)
					_Line = _Project.GetTokenSpans(_Location.Name, new[] { _Location.Line })?.FirstOrDefault() ?? default(SourceLine2);
				return _Line.Value;
			}
		}

		public ColoredTextBlockCollection GetQuote()
		{
			SourceLine2 line = Line;
			if (line.Text == null)
				return null;
			return line.SplitLineHighlight(default(ColoredTextBlock), _Location.Flags.GetHighlightKind());
		}
	}

	/// <summary>
	/// The symbol that the search was started for.
	/// </summary>
	class SymbolDetails : IResultDetails
	{
		readonly SymbolInfo _Symbol;

		public SymbolDetails(SymbolInfo symbol)
		{
			_Symbol = symbol;
		}

		public Enum Icon => _Symbol.Kind;

		public string GetName(NameFormat format)
		{
			return Localizer.Format(_Symbol.Name, format == NameFormat.Short ? MemberFlags.h : MemberFlags.Qualified);
		}
	}
}
