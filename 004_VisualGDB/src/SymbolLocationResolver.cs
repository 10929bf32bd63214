using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.Parsing.SemanticOutline;

/// <summary>
/// Answers the model's requests for more source (SourceRequests) after an AI step: a symbol's
/// definition is looked up by name through the IDE's symbol search (SymbolCache keeps what was
/// found), a file or function is taken by the name that the step showed it under; each answer
/// becomes a file for the next step to quote, unless a snippet of the step already shows the whole
/// file. The other requests are left for their own handlers.
/// </summary>
public class SymbolLocationResolver
{
	readonly Document[] _Outgoing;
	readonly DocumentResolver _Resolver;
	readonly MultiStepProgress _Progress;

	public SymbolLocationResolver(Document[] outgoing, DocumentResolver resolver, MultiStepProgress progress)
	{
		_Outgoing = outgoing ?? new Document[0];
		_Resolver = resolver;
		_Progress = progress;
	}

	public DiscoveredSymbol[] ResolveRequests(UiDispatcher.BackgroundTask task, AIEngine host, IContextSource<ItemDescriptor>[] requests, out List<IContextSource<ItemDescriptor>> remainingRequests)
	{
		var found = new List<DiscoveredSymbol>();
		remainingRequests = new List<IContextSource<ItemDescriptor>>();
		foreach (var request in requests ?? new IContextSource<ItemDescriptor>[0])
		{
			DocumentPath path;
			string what;
			try
			{
				if (request is SourceRequests.SymbolDefinitionRequest symbolRequest)
				{
					var load = symbolRequest.ResolveSymbol(_Resolver);
					what = "the definition of " + load.Request.Token;
					_Progress?.Enqueue(new QueuedTask("Looking up " + load.Request.Token));
					path = FindDefinition(task, host, load);
				}
				else if (request is SourceRequests.FileContentsRequest fileRequest)
				{
					what = fileRequest.FileName;
					path = _Resolver.GetPathByName(fileRequest.FileName);
				}
				else if (request is SourceRequests.FunctionSourceRequest functionRequest)
				{
					what = "the function at " + functionRequest.FilePath + ":" + functionRequest.LineNumber;
					path = _Resolver.GetPathByName(functionRequest.FilePath);
				}
				else
				{
					remainingRequests.Add(request);
					continue;
				}
			}
			catch (ArgumentException ex)
			{
				request.Source.FillFromResult(ex.Message, OutputStyle.RawData);
				continue;
			}

			if (!path.IsValid)
				request.Source.FillFromResult("Could not find " + what, OutputStyle.RawData);
			else if (_Outgoing.Any(d => d.Source != null && d.Source.Path == path && d.RelevantRange == null))
				request.Source.FillFromResult(what + " is in " + _Resolver.GetDisplayName(path) + ", which is already shown in full", OutputStyle.RawData);
			else
			{
				_Resolver.EnsureRegistered(path);
				request.Source.FillFromResult(what + " is in " + _Resolver.GetDisplayName(path) + ", which is shown with the next message", OutputStyle.RawData);
				var symbol = new DiscoveredSymbol(path, default(VisitableNodeReference));
				if (!found.Contains(symbol))
					found.Add(symbol);
			}
		}
		return found.ToArray();
	}

	/// <summary>
	/// The file that defines the requested symbol: the IDE's best match for the token among the
	/// symbols (searched from the referring file); an invalid path when there is none.
	/// </summary>
	static DocumentPath FindDefinition(UiDispatcher.BackgroundTask task, AIEngine host, SymbolLoad load)
	{
		string key = load.File.FullPath + "|" + load.Request.Token;
		if (SymbolCache.TryGet(key, out var cached))
			return cached.FilePath;

		var provider = host.ErrorSetProvider;
		if (provider == null)
			return default(DocumentPath);

		SymbolSearchResult result;
		using (var search = provider.CreateSession(new DocumentOpenRequest(load.File, load.Request.Token, SearchScope.Symbols)))
			result = search.FindMatch(new BackgroundTaskCancellation(task));

		if (!(result?.BestMatch is SymbolLocation2.SymbolEntry entry) || !entry.File.IsValid)
			return default(DocumentPath);

		SymbolCache.Add(key, new DiscoveredSymbol(entry.File, default(VisitableNodeReference)));
		return entry.File;
	}
}
