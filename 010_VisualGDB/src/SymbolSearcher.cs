/*
 * Produces file and symbol suggestions for a partial word. The constructor collects project files
 * and open documents when the request covers the current project. It keeps the current file's
 * analysis when the request covers that file's symbols. FindMatches reports every match through
 * MatchFound and returns the best one. It reuses the host's cached symbol index unless the index's
 * path or timestamp has changed.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Documents;

public class SymbolSearcher : AsyncSuggestionProvider, IDisposable
{
	readonly VisualGDBHost _VsFileProvider;
	private readonly DocumentPath _CurrentPath;
	private readonly string _CurrentPartialWord;
	private DocumentAnalysisResult _Analysis;
	readonly HashSet<DocumentPath> _AllProjectFiles = new HashSet<DocumentPath>();
	readonly HashSet<DocumentPath> _OpenFiles = new HashSet<DocumentPath>();
	private int MaxSuggestionCount = 100;

	public SymbolSearcher(VisualGDBHost vsFileProvider, HelperRequest request)
	{
		_VsFileProvider = vsFileProvider;
		_CurrentPath = request.FilePath;
		_CurrentPartialWord = request.PartialWord;
		// Open documents are added inside the per-project loop, and the sets drop repeats. With no
		// projects, no files are collected.
		if (request.HasScope(HelperRequestScopes.CurrentProject))
			foreach(var project in _VsFileProvider.Workspace.ProjectManager.GetAllProjects())
			{
				project.AccessNonVSFilesList(_AllProjectFiles);
				foreach(var vsDoc in _VsFileProvider.Editor.DocumentManager.OpenDocuments)
				{
					_OpenFiles.Add(vsDoc.Path);
					_AllProjectFiles.Add(vsDoc.Path);
				}
			}

		if (request.HasScope(HelperRequestScopes.CurrentFileSymbols) && request.Context is DocumentAnalysisResult analysis)
		{
			_Analysis = analysis;
		}

	}

	public event Action<SearchResult> MatchFound;

	public void Dispose()
	{
	}


	public DocumentPathSuggestionResult FindMatches(SuggestionQuery query)
	{
		// The lower-cased first character of the word, or NUL for an empty word, is passed to each
		// match.
		var firstChar = string.IsNullOrEmpty(_CurrentPartialWord) ? '\0' : char.ToLower(_CurrentPartialWord[0]);
		var result = FileNameMatcher.MatchType.CharacterMismatch;

		SearchResult bestMatch = null;

		foreach (var path in _AllProjectFiles)
		{
			var match = FileNameMatcher.MatchCompletionString(path.FileName, _CurrentPartialWord, firstChar).GetValueOrDefault(FileNameMatcher.MatchType.CharacterMismatch);
			if (match == FileNameMatcher.MatchType.CharacterMismatch)
				continue;
			var sharedInfo = new SearchResult.File(path, _OpenFiles.Contains(path));
			MatchFound?.Invoke(sharedInfo);
			// A lower match kind wins, and ties keep the earlier match. A symbol found later can
			// replace a file as the best match.
			if (match < result)
			{
				result = match;
				bestMatch = sharedInfo;
			}

		}

		bool limitResultCount = false;
		if (_Analysis != null)
		{
			var index = _VsFileProvider.SymbolIndex;
			// A missing index also triggers a rebuild, because null differs from the path. The
			// rebuilt index replaces the host's shared index.
			if (index?.document != _CurrentPath || index.timestamp != _Analysis.GetTimestamp())
				_VsFileProvider.SymbolIndex = index = new FileSymbolIndex(_Analysis, _CurrentPath);

			int count = 0;
			foreach (var fn in index.symbols)
			{
				var match = FileNameMatcher.MatchCompletionString(fn.Name, _CurrentPartialWord, firstChar).GetValueOrDefault(FileNameMatcher.MatchType.CharacterMismatch);
				if (match == FileNameMatcher.MatchType.CharacterMismatch)
					continue;
				MatchFound?.Invoke(fn);
				if (match < result)
				{
					result = match;
					bestMatch = fn;
				}

				// The symbol list is capped only when the word is empty. The 101st match is still
				// reported, then the loop stops and ResultLimited is set. Files are never capped.
				if (++count > MaxSuggestionCount && string.IsNullOrEmpty(_CurrentPartialWord))
				{
					limitResultCount = true;
					break;
				}

			}
		}

		return new DocumentPathSuggestionResult{ResultLimited = limitResultCount, BestMatch = bestMatch};
	}
}
