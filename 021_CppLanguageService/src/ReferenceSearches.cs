/*
 * Searches that start from a selected code-map node, resolve its definition through the symbol
 * index, then read the defining file's entity and scope tables to act on it.
 * ReferenceSearchBase.RunSearch does the shared resolution and reporting, and it calls each
 * subclass's CollectMatches with the matched entity. ContainingTypeSearch adds the scope that
 * holds the symbol, TypeContentsSearch adds a type's members, and RealtimeWatchSearch registers
 * the symbol for real-time watching. Each subclass's RelationKinds limits which selected nodes are
 * processed.
 */
using CppLanguageService;
using CppProjectEngine.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using VisualGDB.Backend.AdvancedAnalysis;

/// <summary>
/// Subclasses supply the accepted node kinds, the texts and CollectMatches; a non-empty array from
/// CollectMatches counts as success.
/// </summary>
internal abstract class ReferenceSearchBase : SearchCommandBase, ICommandHandler
{
	protected readonly CodeMapProvider codeMap;

	public abstract RelationKind[] RelationKinds { get; }
	public abstract string GetCommandText(CodeMapNode[] nodes);
	protected abstract CodeMapNode[] CollectMatches(CodeMapNode node, CodeSenseEngine engine, SourceDocument document, uint entityId, RenameData data, ICodeMapNode graph, IProgressSink progress);
	public abstract string ProgressText { get; }

	protected ReferenceSearchBase(CodeMapProvider codeMap)
	{
		this.codeMap = codeMap;
	}

	/// <summary>
	/// Handles each selected node separately. Nodes of another language, or of a kind not in
	/// RelationKinds, are skipped, and the run stops once no ProjectCodeSense project is active.
	/// Any exception is reported to the inner service instead of escaping.
	/// </summary>
	public void RunSearch(ICodeMapNode graph, IProgressSink progress)
	{
		try
		{
			bool nothingFound = true;
			RelationKind[] kinds = RelationKinds;
			foreach (CodeMapNode node in graph.GetSelectedNodes())
			{
				if (node.GetLanguageGuid() != typeof(CppLanguageServiceObject).GUID || !DelegateHelpers.Contains<RelationKind>(kinds, node.GetKind()))
					continue;

				var project = codeMap.languageService.ProjectManager.GetActiveProject() as ProjectCodeSense;
				if (project == null)
					return;

				Locations.SymbolRef target = CodeMapProvider.CreateLocation(node);
				FindReferencesRequest.QueryBuilder builder = default(FindReferencesRequest.QueryBuilder);
				builder.Symbol = target;
				builder.Command = CommandId2.Definition;
				FindReferencesRequest.QueryItem item = builder.Build(null);
				var request = new FindReferencesRequest(project.Engine, project.Owner.Settings.Indexing.Search.FindReferencesScope, SearchFilter.Definitions, new FindReferencesRequest.QueryItem[] { item });
				// Publishing the request lets CancelSearch on another thread cancel it while this
				// loop waits.
				activeSearch = request;

				while (true)
				{
					// Polls in 500 ms slices and reports progress between them until the request
					// says it is complete.
					FindReferencesRequest.QueryPage page = request.WaitForResults(500);
					if (page.IsComplete)
					{
						SourceDocument document = default(SourceDocument);
						CodeSenseEngine engine = request.GetEngine();
						if (engine != null && item.Results != null && item.Results.Length != 0)
						{
							// Opens the first hit whose file exists and gives a valid document;
							// the entity is then searched for in that document's rename data.
							foreach (FindReferencesRequest.QueryHit hit in item.Results)
							{
								string path = hit.Location.FilePath;
								if (!string.IsNullOrEmpty(path) && File.Exists(path))
								{
									bool unused;
									document = engine.OpenDocument(path, false, default(SourceDocument), out unused);
									if (document.IsValid())
										break;
								}
							}
						}

						if (!document.IsValid() || engine == null)
							break;

						// Scopes are requested along with entities because the containing-type and
						// type-contents searches walk the scope tables.
						RenameData data = engine.QueryRenameData(document, null, RenameQueryFlags.IncludeEntities | RenameQueryFlags.IncludeScopes, true);
						if (data == null || data.Entities == null)
							break;

						// Finds the local entity whose global id equals the node's id; its key is
						// the per-document id that CollectMatches works with. A null GlobalId
						// means no entity matched, and the node is abandoned.
						KeyValuePair<uint, RenameData.RenameTarget> entity = DelegateHelpers.FirstOrDefault<KeyValuePair<uint, RenameData.RenameTarget>>(data.Entities, e => e.Value.GlobalId == target.Id, default(KeyValuePair<uint, RenameData.RenameTarget>));
						if (entity.Value.GlobalId == null)
							break;

						CodeMapNode[] matches = CollectMatches(node, engine, document, entity.Key, data, graph, progress);
						if (matches == null || matches.Length == 0)
							break;

						nothingFound = false;
						break;
					}

					if (progress != null)
						progress.ReportProgress(page.Done, page.Total);
				}

				// The message and the follow-up relationship search both run once per processed
				// node. The hint about widening the scope appears unless the scope is already the
				// entire solution.
				if (nothingFound)
				{
					if (project.Owner.Settings.Indexing.Search.FindReferencesScope != CppLanguageServiceSettings.ProjectSearchMode.EntireSolution)
						graph.ShowMessage("No items found. Try expanding reference finding scope to Entire Solution.");
					else
						graph.ShowMessage("No items found.");
				}
				else if (codeMap.languageService.Settings.CodeMap.FetchConnectionsToExistingNodes)
					RunDefaultSearch(graph, progress, project);

				activeSearch = null;
			}
		}
		catch (Exception ex)
		{
			codeMap.languageService.InnerService.ReportException(ex);
		}
	}
}

internal class ContainingTypeSearch : ReferenceSearchBase
{
	public ContainingTypeSearch(CodeMapProvider codeMap)
		: base(codeMap)
	{
	}

	public override RelationKind[] RelationKinds
	{
		get { return new RelationKind[] { RelationKind.Variable, RelationKind.Function, RelationKind.Type }; }
	}

	public override string GetCommandText(CodeMapNode[] nodes)
	{
		return "Show Containing Type";
	}

	public override string ProgressText
	{
		get { return "Searching for containing type"; }
	}

	/// <summary>
	/// Walks every scope's member list looking for the entity. On a hit, the scope's owner becomes
	/// a node and gets a Contains link to each member already on the graph and to the selected
	/// node, and the rest of that scope is skipped. A missing owner entity, an unresolved location
	/// or a kind mapped to None also ends that scope. For example, a field listed in one class
	/// scope yields that class as the only result.
	/// </summary>
	protected override CodeMapNode[] CollectMatches(CodeMapNode node, CodeSenseEngine engine, SourceDocument document, uint entityId, RenameData data, ICodeMapNode graph, IProgressSink progress)
	{
		if (data == null || data.Scopes == null || data.Entities == null)
			return null;

		var result = new List<CodeMapNode>();
		foreach (KeyValuePair<uint, RenameData.ScopeTable.Scope> scope in data.Scopes.ByEntity)
		{
			if (scope.Value.Members == null)
				continue;

			foreach (RenameData.ScopeTable.Member member in scope.Value.Members)
			{
				if (member.EntityId != entityId)
					continue;

				RenameData.RenameTarget container;
				if (!data.Entities.TryGetValue(scope.Value.EntityId, out container))
					break;

				SymbolLookup location = engine.LocateSymbol(document, container.GlobalId, scope.Value.EntityId, false);
				if (location.Id == null)
					break;

				CodeMapNode containerNode = CodeMapProvider.GetOrCreateNode(graph, location.ToSymbolRef(), ComHelper.ToRelationKind(scope.Value.Kind), codeMap.languageService.Settings.CodeMap.StripScopeFromNodeNames);
				if (containerNode == null)
					break;

				foreach (RenameData.ScopeTable.Member other in scope.Value.Members)
				{
					RenameData.RenameTarget otherTarget;
					if (data.Entities.TryGetValue(other.EntityId, out otherTarget))
					{
						CodeMapNode otherNode = graph.TryFindNode(otherTarget.GlobalId);
						if (otherNode != null)
							graph.AddLink(containerNode, otherNode, RelationFlag.Contains);
					}
				}

				result.Add(containerNode);
				graph.AddLink(containerNode, node, RelationFlag.Contains);
				break;
			}
		}
		return result.ToArray();
	}
}

internal class RealtimeWatchSearch : ReferenceSearchBase
{
	public RealtimeWatchSearch(CodeMapProvider codeMap)
		: base(codeMap)
	{
	}

	/// <summary>
	/// When real-time watch is unavailable the array is empty, so RunSearch accepts no selected
	/// node.
	/// </summary>
	public override RelationKind[] RelationKinds
	{
		get
		{
			if (BackgroundWork.Current.GetRealtimeWatch().IsAvailable())
				return new RelationKind[] { RelationKind.Variable, RelationKind.Function };
			return new RelationKind[0];
		}
	}

	public override string GetCommandText(CodeMapNode[] nodes)
	{
		return "Add to Real-time Watch";
	}

	public override string ProgressText
	{
		get { return "Adding to real-time watch"; }
	}

	/// <summary>
	/// Registers the entity by its global id and demangled name. A missing entity throws, and
	/// RunSearch catches and reports that exception; the method always returns null.
	/// </summary>
	protected override CodeMapNode[] CollectMatches(CodeMapNode node, CodeSenseEngine engine, SourceDocument document, uint entityId, RenameData data, ICodeMapNode graph, IProgressSink progress)
	{
		RenameData.RenameTarget target;
		if (!data.Entities.TryGetValue(entityId, out target))
			throw new Exception("Failed to retireve entity name");

		BackgroundWork.Current.GetRealtimeWatch().AddWatch(new RealtimeWatchRequest.ByClangID { ClangGlobalID = target.GlobalId, DemangledName = target.GetDemangledName() });
		return null;
	}
}

internal class TypeContentsSearch : ReferenceSearchBase
{
	public TypeContentsSearch(CodeMapProvider codeMap)
		: base(codeMap)
	{
	}

	public override RelationKind[] RelationKinds
	{
		get { return new RelationKind[] { RelationKind.Type }; }
	}

	public override string GetCommandText(CodeMapNode[] nodes)
	{
		return "Show Type Contents";
	}

	public override string ProgressText
	{
		get { return "Searching for type contents"; }
	}

	/// <summary>
	/// Uses the type's own scope, keyed by its entity id. It adds one node for each member whose
	/// entity is known and whose kind maps to something other than None, and links each of them
	/// from the type with Contains. A type with no recorded scope yields an empty array.
	/// </summary>
	protected override CodeMapNode[] CollectMatches(CodeMapNode node, CodeSenseEngine engine, SourceDocument document, uint entityId, RenameData data, ICodeMapNode graph, IProgressSink progress)
	{
		if (data == null || data.Scopes == null || data.Entities == null)
			return null;

		var result = new List<CodeMapNode>();
		RenameData.ScopeTable.Scope scope;
		if (data.Scopes.ByEntity.TryGetValue(entityId, out scope) && scope.Members != null)
		{
			foreach (RenameData.ScopeTable.Member member in scope.Members)
			{
				RenameData.RenameTarget target;
				if (data.Entities.TryGetValue(member.EntityId, out target))
				{
					CodeMapNode child = CodeMapProvider.GetOrCreateNode(graph, target.ToSymbolRef(), ComHelper.ToRelationKind(member.Kind), codeMap.languageService.Settings.CodeMap.StripScopeFromNodeNames);
					if (child != null)
					{
						result.Add(child);
						graph.AddLink(node, child, RelationFlag.Contains);
					}
				}
			}
		}
		return result.ToArray();
	}
}
