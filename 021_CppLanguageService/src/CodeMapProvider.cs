/*
 * Connects the C++ language service to a code map: it supplies the search commands for the node
 * menu, turns a map node into a symbol reference for navigation and queries, and turns query
 * results back into nodes and links. GoToDefinition, the command handlers and the relationship
 * helpers all pass nodes through CreateLocation and GetOrCreateNode, which round-trip a node's id
 * and signature. The provider also follows the inner service's current code-map session and raises
 * StatusChanged with the title of the graph that session shows.
 */
using CppLanguageService;
using System;
using System.Collections.Generic;
using System.Threading;

internal class CodeMapProvider : ICodeMapBackend
{
	private readonly Guid serviceId;
	internal readonly CppLanguageServiceObject languageService;
	/// <summary>
	/// Built once in the constructor; each forward relation search is paired with one whose command
	/// adds the Reverse flag and whose reverse argument is true.
	/// </summary>
	private ICommandHandler[] menus;
	private CodeMapSession currentSession;

	public event Action<string> StatusChanged;

	public CodeMapProvider(CppLanguageServiceObject languageService)
	{
		serviceId = languageService.ExtensionCommandGuid;
		this.languageService = languageService;
		menus = new ICommandHandler[]
		{
			new CallGraphCommand(this, RelationKind.Function, RelationKind.Function, CommandId2.CalledFunctions, RelationFlag.Calls, false, "Show Called Functions", "Locating called functions"),
			new CallGraphCommand(this, RelationKind.Function, RelationKind.Function, CommandId2.CalledFunctions | CommandId2.Reverse, RelationFlag.Calls, true, "Show Functions Calling This", "Locating calling functions"),
			new CallGraphCommand(this, RelationKind.Function, RelationKind.Function, CommandId2.OverriddenMethods, RelationFlag.Overrides, false, "Show Overridden Methods", "Locating overridden methods"),
			new CallGraphCommand(this, RelationKind.Function, RelationKind.Function, CommandId2.OverriddenMethods | CommandId2.Reverse, RelationFlag.Overrides, true, "Show Methods Overriding This", "Locating overriding functions"),
			new CallGraphCommand(this, RelationKind.Type, RelationKind.Type, CommandId2.BaseTypes, RelationFlag.Inherits, false, "Show Base Types", "Locating base types"),
			new CallGraphCommand(this, RelationKind.Type, RelationKind.Type, CommandId2.BaseTypes | CommandId2.Reverse, RelationFlag.Inherits, true, "Show Derived Types", "Locating derived types"),
			new CallGraphCommand(this, RelationKind.Function, RelationKind.Variable, CommandId2.ReferencedData, RelationFlag.ReferencesData, false, "Show Referenced Data", "Locating referenced data"),
			new CallGraphCommand(this, RelationKind.Variable, RelationKind.Function, CommandId2.ReferencedData | CommandId2.Reverse, RelationFlag.ReferencesData, true, "Show Functions Referencing This", "Locating referencing functions"),
			new ContainingTypeSearch(this),
			new TypeContentsSearch(this),
			new RealtimeWatchSearch(this),
		};
		languageService.InnerService.CodeMapSessions.Subscribe(new Action<CodeMapSession>(SetCurrentSession));
	}

	/// <summary>
	/// Acts on the first node that belongs to this language service and skips nodes of other
	/// languages. Returns false when there is no such node or the active project is not a
	/// ProjectCodeSense, and true right after posting the navigation through BeginInvoke.
	/// </summary>
	private bool GoToDefinition(CodeMapNode[] nodes)
	{
		foreach (var node in nodes)
		{
			if (node.GetLanguageGuid() != typeof(CppLanguageServiceObject).GUID)
				continue;

			var project = languageService.ProjectManager.GetActiveProject() as ProjectCodeSense;
			if (project == null)
				return false;

			var location = CreateLocation(node);
			var item = new FindReferencesRequest.QueryItem(new FindReferencesRequest.QueryBuilder { Symbol = location, Command = CommandId2.Definition }, null);
			var request = new FindReferencesRequest(project.Engine, project.Owner.Settings.Indexing.Search.FindDefinitionScope, SearchFilter.Definitions, new FindReferencesRequest.QueryItem[] { item });
			// The lookup matches the exact signature only when the node carried one; otherwise it
			// matches by name alone.
			project.Owner.BeginInvoke(new ThreadStart(() =>
			{
				var lookup = new SymbolLookup { Id = location.Id, MatchMode = location.HasSignature ? SignatureMatch.Exact : SignatureMatch.NameOnly };
				project.Owner.InnerService.Navigator.NavigateToResults(project.Engine, request, lookup, item, NavigationService.ActivationReason.CodeMap, false);
			}));
			return true;
		}
		return false;
	}

	NodeActivationHandler ICodeMapBackend.Scanner
	{
		get { return new NodeActivationHandler(GoToDefinition); }
	}

	public ICommandHandler[] Menus
	{
		get { return menus; }
	}

	public Guid ServiceId
	{
		get { return serviceId; }
	}

	public int Version
	{
		get { return 1792; }
	}

	/// <summary>
	/// HasSignature is taken before the "???" marker is cleared. A node marked "???" by
	/// GetOrCreateNode therefore gives HasSignature true with a null signature, while an empty
	/// signature gives false.
	/// </summary>
	public static Locations.SymbolRef CreateLocation(CodeMapNode node)
	{
		string signature = node.GetSignature();
		bool hasSignature = !string.IsNullOrEmpty(signature);
		if (signature == "???")
			signature = null;
		return new Locations.SymbolRef(node.GetId(), hasSignature, signature);
	}

	/// <summary>
	/// Looks up the node by the symbol's id and creates it only if it is absent, so label, kind and
	/// signature are set once and never refreshed on an existing node. A kind of None yields null,
	/// which callers treat as nothing to add. With stripScope the label is the short name and the
	/// full display name goes into the description.
	/// </summary>
	internal static CodeMapNode GetOrCreateNode(ICodeMapNode graph, Locations.SymbolRef symbol, RelationKind kind, bool stripScope)
	{
		if (kind == RelationKind.None)
			return null;

		CodeMapNode node = graph.TryFindNode(symbol.Id);
		if (node == null)
		{
			node = graph.CreateNode(symbol.Id);
			if (stripScope)
			{
				node.SetLabel(SymbolNameHelper.Format(symbol.Id, SymbolNameFormat.ShortName));
				node.SetDescription(symbol.GetDisplayName());
			}
			else
				node.SetLabel(symbol.GetDisplayName());

			node.SetKind(kind);
			if (symbol.HasSignature)
				node.SetSignature(string.IsNullOrEmpty(symbol.Signature) ? "???" : symbol.Signature);
		}
		return node;
	}

	public int Priority
	{
		get { return 32774; }
	}

	/// <summary>
	/// Function nodes ask for call, override and data-use edges, and type nodes ask for
	/// inheritance. Any other kind leaves Relations at its default.
	/// </summary>
	internal static Locations.NodeInfo CreateNodeInfo(CodeMapNode node)
	{
		var symbol = CreateLocation(node);
		var info = new Locations.NodeInfo { HasSignature = symbol.HasSignature, Id = symbol.Id };
		switch (node.GetKind())
		{
			case RelationKind.Function:
				info.Relations = RelationType.Call | RelationType.Override | RelationType.DataUse;
				break;
			case RelationKind.Type:
				info.Relations = RelationType.Inheritance;
				break;
		}
		return info;
	}

	/// <summary>
	/// Edge endpoints are indices into the nodes array that was sent with the query, so callers
	/// must pass that same array. An endpoint outside its bounds, for example From 5 with 3 nodes,
	/// skips the edge, as does a relation that MapRelationKind turns into None. Null edges add
	/// nothing.
	/// </summary>
	internal static void AddRelationships(ICodeMapNode graph, CodeMapNode[] nodes, IEnumerable<FindReferencesRequest.RelationEdge> edges)
	{
		if (edges == null)
			return;

		foreach (var edge in edges)
		{
			if (edge.From >= 0 && edge.From < nodes.Length && edge.To >= 0 && edge.To < nodes.Length)
			{
				RelationFlag flag = MapRelationKind(edge.Relation);
				if (flag != RelationFlag.None)
					graph.AddLink(nodes[edge.From], nodes[edge.To], flag);
			}
		}
	}

	internal static RelationFlag MapRelationKind(RelationType relation)
	{
		switch (relation)
		{
			case RelationType.Call:
				return RelationFlag.Calls;
			case RelationType.Override:
				return RelationFlag.Overrides;
			case RelationType.Inheritance:
				return RelationFlag.Inherits;
			case RelationType.DataUse:
				return RelationFlag.ReferencesData;
			default:
				return RelationFlag.None;
		}
	}

	public bool SupportsHover
	{
		get { return languageService.Settings.CodeMap.AlwaysShowBackupCommand; }
	}

	/// <summary>
	/// Assigning the current session again returns early, so the handler is not subscribed twice.
	/// Otherwise the handler moves from the old session to the new one, and a null session reports
	/// a null title.
	/// </summary>
	public CodeMapSession CurrentSession
	{
		get { return currentSession; }
		set
		{
			if (value == currentSession)
				return;

			if (currentSession != null)
				currentSession.Events.Unsubscribe(new EventHandler<CodeMapEventArgs>(OnSessionEvent));

			currentSession = value;

			if (currentSession != null)
				currentSession.Events.Subscribe(new EventHandler<CodeMapEventArgs>(OnSessionEvent));

			StatusChanged?.Invoke(currentSession?.GetCurrentGraph().Document.Title);
		}
	}

	private void OnSessionEvent(object sender, CodeMapEventArgs e)
	{
		var graphChanged = e as CodeMapEventArgs.GraphChanged;
		if (graphChanged != null)
			StatusChanged?.Invoke(graphChanged.Graph.Document.Title);
	}

	private void SetCurrentSession(CodeMapSession session)
	{
		CurrentSession = session;
	}
}
