/*
 * Adds C++ code map support: a provider exposes a fixed set of commands that grow a code map graph
 * from the selected nodes, and it handles node activation by opening the node's definition. Every
 * command turns a node into a source descriptor with ToNodeKey and runs a ReferenceSearch, polling
 * it in 500 ms steps and reporting progress. It then adds nodes through GetOrCreateNode and links
 * them. RelatedNodesCommand links the search results directly, while CodeMapCommandBase first
 * finds the definition's file, loads its graph data and passes the matching entity key to a
 * subclass's CollectResults. When a setting allows it, a second search over all graph nodes adds
 * links between nodes already on the map through BuildNodeInfo and ApplyRelations. The provider
 * follows the active view and raises StatusChanged with the name of its graph's root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CppLanguageService;
using GalleRio;
using CppProjectEngine.Settings;
using VisualGDB.Backend.AdvancedAnalysis;

/// <summary>
/// Commands reach the language service and its settings through the service field, so one provider
/// instance is shared by all the commands it creates.
/// </summary>
internal class CodeMapCommandProvider : ICodeMapBackend
{
    internal readonly CppLanguageServiceObject service;
    private ICodeMapCommand[] commands;
    private CodeMapView currentView;

    /// <summary>
    /// Raised with the root name of the current graph, or with null when the view is cleared.
    /// </summary>
    public event Action<string> StatusChanged;

    public CodeMapCommandProvider(CppLanguageServiceObject languageService)
    {
        service = languageService;

        // Each relation has a forward command and a Reverse command with reverse set to true. The
        // Reverse command links from the found node to the selected one, so the link direction
        // stays the same: "Show Functions Calling This" on f that finds g adds the link g Calls f.
        commands = new ICodeMapCommand[]
            {
                new RelatedNodesCommand(this, CodeMapNodeType.Method, CodeMapNodeType.Method, SearchKind.Calls, CodeMapLinkType.Calls, false, "Show Called Functions", "Locating called functions"),
                new RelatedNodesCommand(this, CodeMapNodeType.Method, CodeMapNodeType.Method, SearchKind.Calls | SearchKind.Reverse, CodeMapLinkType.Calls, true, "Show Functions Calling This", "Locating calling functions"),
                new RelatedNodesCommand(this, CodeMapNodeType.Method, CodeMapNodeType.Method, SearchKind.Overrides, CodeMapLinkType.Overrides, false, "Show Overridden Methods", "Locating overridden methods"),
                new RelatedNodesCommand(this, CodeMapNodeType.Method, CodeMapNodeType.Method, SearchKind.Overrides | SearchKind.Reverse, CodeMapLinkType.Overrides, true, "Show Methods Overriding This", "Locating overriding functions"),

                new RelatedNodesCommand(this, CodeMapNodeType.Type, CodeMapNodeType.Type, SearchKind.BaseTypes, CodeMapLinkType.InheritsFrom, false, "Show Base Types", "Locating base types"),
                new RelatedNodesCommand(this, CodeMapNodeType.Type, CodeMapNodeType.Type, SearchKind.BaseTypes | SearchKind.Reverse, CodeMapLinkType.InheritsFrom, true, "Show Derived Types", "Locating derived types"),
                new RelatedNodesCommand(this, CodeMapNodeType.Method, CodeMapNodeType.Data, SearchKind.DataUses, CodeMapLinkType.ReferencesData, false, "Show Referenced Data", "Locating referenced data"),
                new RelatedNodesCommand(this, CodeMapNodeType.Data, CodeMapNodeType.Method, SearchKind.DataUses | SearchKind.Reverse, CodeMapLinkType.ReferencesData, true, "Show Functions Referencing This", "Locating referencing functions"),
                new ShowContainingTypeCommand(this),
                new ShowTypeContentsCommand(this),
                new AddToWatchCommand(this),
            };

        // Keeps CurrentView in step with the view published by the inner service.
        languageService.InnerService.CodeMapViews.Subscribe(new Action<CodeMapView>(OnViewChanged));
    }

    /// <summary>
    /// Acts on the first node in the array whose language ID is this service's and skips the rest.
    /// It returns true once navigation is queued and false if no node matches or there is no active
    /// project. Because the navigation runs later through BeginInvoke, true does not mean it
    /// succeeded.
    /// </summary>
    private bool ActivateNodes(ICodeMapNode[] nodes)
    {
        foreach (ICodeMapNode node in nodes)
        {
            if (node.LanguageID == typeof(CppLanguageServiceObject).GUID)
            {
                CodeSenseProjectWrapper project = service.ProjectManager.GetActiveBackend() as CodeSenseProjectWrapper;
                if (project == null) return false;
                CppSession.SourceDescriptor key = ToNodeKey(node);

                ReferenceSearch.Request query = new ReferenceSearch.Request(new ReferenceSearch.Query { Descriptor = key, Category = (CursorCategory)SearchKind.Definition }, null);
                // Definition lookups use the find-definition scope, while the commands below use
                // the find-references scope.
                ReferenceSearch search = new ReferenceSearch(project.backend, project.Service.Settings.Indexing.Search.FindDefinitionScope, SearchMode.Default, new ReferenceSearch.Request[] { query });
                project.Service.BeginInvoke(new ThreadStart(delegate
                {
                    // A virtual key is sent as ItemSize.Medium; ShowContainingTypeCommand reads
                    // the same encoding back when it builds a descriptor from reference.Size.
                    SymbolInfo reference = new SymbolInfo { Name = key.path, Size = key.isVirtual ? ItemSize.Medium : ItemSize.Normal };
                    project.Service.InnerService.Navigator.ShowDefinition(project.backend, search, reference, query, ReferenceSearchWindow.ActivationReason.CodeMap, false);
                }));
                return true;
            }
        }

        return false;
    }

    CodeMapGoToHandler ICodeMapBackend.ActivationHandler
    {
        get { return new CodeMapGoToHandler(ActivateNodes); }
    }

    public ICodeMapCommand[] Commands
    {
        get { return commands; }
    }

    public Guid CommandSetGuid
    {
        get { return typeof(ExecCommandId).GUID; }
    }

    public int CommandId
    {
        get { return 1792; }
    }

    public int MenuId
    {
        get { return 4099; }
    }

    /// <summary>
    /// Builds the descriptor from UniqueID and IDForLocationSearches. For example, "foo" gives (id,
    /// true, "foo"), while null or "" gives a false named flag.
    /// </summary>
    public static CppSession.SourceDescriptor ToNodeKey(ICodeMapNode node)
    {
        string name = node.IDForLocationSearches;
        bool hasName = !string.IsNullOrEmpty(name);
        // hasName is computed before the placeholder is cleared, so "???" becomes (id, true,
        // null): the key stays named but has no alternate name.
        if (name == "???") name = null;

        return new CppSession.SourceDescriptor(node.UniqueID, hasName, name);
    }

    /// <summary>
    /// The node ID is key.path, so results that share a path map to one node. A node that already
    /// exists is returned as it is, and its name, type and search ID are not changed.
    /// </summary>
    internal static ICodeMapNode GetOrCreateNode(ICodeMapTransaction context, CppSession.SourceDescriptor key, CodeMapNodeType kind, bool stripScope)
    {
        // CodeMapNodeType.Unknown means the entity kind has no code map equivalent; callers treat null as
        // "skip this result".
        if (kind == CodeMapNodeType.Unknown)
            return null;

        ICodeMapNode node = context.FindNode(key.path);
        if (node == null)
        {
            node = context.CreateNode(key.path);
            // With stripScope the short name is shown and the full effective path goes into
            // Description; without it the full path is the name.
            if (stripScope)
            {
                node.Name = Localizer.Format(key.path, MemberFlags.OmitScope);
                node.Description = key.EffectivePath;
            }
            else
                node.Name = key.EffectivePath;

            node.Type = kind;
            // An empty symbol name would make ToNodeKey treat the node as unnamed, so "???" is
            // stored to keep isVirtual (the named flag) true.
            if (key.isVirtual)
                node.IDForLocationSearches = string.IsNullOrEmpty(key.alternatePath) ? "???" : key.alternatePath;
        }
        return node;
    }

    /// <summary>
    /// Builds one entry for the relations search; the node's type chooses which edge kinds are
    /// requested for it.
    /// </summary>
    internal static CppSession.SearchRequest BuildNodeInfo(ICodeMapNode node)
    {
        CppSession.SourceDescriptor key = ToNodeKey(node);
        CppSession.SearchRequest info = new CppSession.SearchRequest { HasAlternate = key.isVirtual, Name = key.path };
        CodeMapNodeType kind = node.Type;
        // Functions ask for call, override and data-use edges and types for inheritance edges; any
        // other kind leaves Scope at its default.
        if (kind == CodeMapNodeType.Method)
            info.Scope = DisplayFormat.CallTree | DisplayFormat.OverrideTree | DisplayFormat.DataUses;
        else if (kind == CodeMapNodeType.Type)
            info.Scope = DisplayFormat.InheritanceTree;
        return info;
    }

    /// <summary>
    /// Relation From and To are indexes into nodes, the same array whose entries were turned into
    /// requests in that order. Indexes outside the array and unmapped edge kinds are skipped, and
    /// null relations add nothing. CreateLinkIfMissing keeps duplicate relations from adding extra
    /// links.
    /// </summary>
    internal static void ApplyRelations(ICodeMapTransaction context, ICodeMapNode[] nodes, IEnumerable<ReferenceSearch.Relation> relations)
    {
        if (relations != null)
        {
            foreach (ReferenceSearch.Relation relation in relations)
            {
                if (relation.From >= 0 && relation.From < nodes.Length && relation.To >= 0 && relation.To < nodes.Length)
                {
                    CodeMapLinkType kind = MapRelationKind(relation.Kind);
                    if (kind != CodeMapLinkType.Unknown)
                        context.CreateLinkIfMissing(nodes[relation.From], nodes[relation.To], kind);
                }
            }
        }
    }

    /// <summary>
    /// Edge kinds with no code map link return Unknown, which ApplyRelations skips.
    /// </summary>
    internal static CodeMapLinkType MapRelationKind(EdgeKind kind)
    {
        switch (kind)
        {
            case EdgeKind.Call:
                return CodeMapLinkType.Calls;
            case EdgeKind.Override:
                return CodeMapLinkType.Overrides;
            case EdgeKind.Inheritance:
                return CodeMapLinkType.InheritsFrom;
            case EdgeKind.DataUse:
                return CodeMapLinkType.ReferencesData;
            default:
                return CodeMapLinkType.Unknown;
        }
    }

    /// <summary>
    /// Read from settings on every get, so a change to the option applies without rebuilding the
    /// provider.
    /// </summary>
    public bool AlwaysShowBackup
    {
        get { return service.Settings.CodeMap.AlwaysShowBackupCommand; }
    }

    /// <summary>
    /// Moves the GraphChanged handler from the old view to the new one. Assigning the same view
    /// returns early, so the handler is not attached twice.
    /// </summary>
    public CodeMapView CurrentView
    {
        get { return currentView; }
        set
        {
            if (value == currentView)
                return;
            if (currentView != null)
                currentView.GraphChanged.Remove(new EventHandler<GraphEventArgs>(OnGraphChanged));
            currentView = value;
            if (currentView != null)
                currentView.GraphChanged.Add(new EventHandler<GraphEventArgs>(OnGraphChanged));
            StatusChanged?.Invoke(currentView?.GetGraph().Root.Name);
        }
    }

    /// <summary>
    /// Only GraphLoaded events update the status; other graph events are ignored.
    /// </summary>
    private void OnGraphChanged(object sender, GraphEventArgs e)
    {
        GraphEventArgs.GraphLoaded loaded = e as GraphEventArgs.GraphLoaded;
        if (loaded != null)
            StatusChanged?.Invoke(loaded.Graph.Root.Name);
    }

    private void OnViewChanged(CodeMapView view)
    {
        CurrentView = view;
    }
}

/// <summary>
/// Holds the search in progress so that Abort, called from elsewhere, can cancel it; the field is
/// set while a search runs and cleared after it.
/// </summary>
internal class ReferenceSearchBase
{
    protected ReferenceSearch activeSearch;

    public void Abort()
    {
        // Copied to a local first, so the field being cleared between the null check and Cancel
        // does not matter.
        ReferenceSearch search = activeSearch;
        if (search != null)
            search.Cancel();
    }

    /// <summary>
    /// Sends one Relations query with an entry for every node on the graph. When the search
    /// finishes, the returned relations are applied against the same nodes array, so their indexes
    /// line up with it. Nothing happens if the graph returns null nodes.
    /// </summary>
    protected void SearchAndApplyReferences(ICodeMapTransaction context, ICodeMapProgress progress, CodeSenseProjectWrapper project)
    {
        ICodeMapNode[] nodes = context.GetAllGraphNodes();
        if (nodes != null)
        {
            ReferenceSearch.Query spec = default(ReferenceSearch.Query);
            spec.Category = (CursorCategory)SearchKind.Relations;
            spec.Relations = ArrayComparer.SelectToArray<ICodeMapNode, CppSession.SearchRequest>(nodes, CodeMapCommandProvider.BuildNodeInfo);
            ReferenceSearch.Request query = spec.ToRequest(null);
            ReferenceSearch search = new ReferenceSearch(project.backend, project.Service.Settings.Indexing.Search.FindReferencesScope, SearchMode.ReportProgress, new ReferenceSearch.Request[] { query });
            activeSearch = search;

            // Each Advance waits for up to 500 ms. The loop ends only when IsDone is set, and
            // progress is reported between steps when a progress sink was supplied.
            for (; ; )
            {
                ReferenceSearch.ProgressInfo status = search.Advance(500);
                if (status.IsDone)
                {
                    CodeMapCommandProvider.ApplyRelations(context, nodes, query.Keys);
                    break;
                }
                if (progress != null)
                    progress.ReportProgress(status.Text, status.Fraction);
            }
            activeSearch = null;
        }
    }
}

/// <summary>
/// One instance exists for each row of the provider's table; the constructor arguments fix the node
/// kinds, search kind, link kind and direction.
/// </summary>
internal class RelatedNodesCommand : ReferenceSearchBase, ICodeMapCommand
{
    private CodeMapCommandProvider provider;
    private CodeMapNodeType sourceKind;
    private CodeMapNodeType targetKind;
    private SearchKind searchKind;
    private string title;
    private string statusMessage;
    private CodeMapLinkType relationKind;
    private bool reverse;

    public RelatedNodesCommand(
        CodeMapCommandProvider provider,
        CodeMapNodeType sourceKind,
        CodeMapNodeType targetKind,
        SearchKind searchKind,
        CodeMapLinkType relationKind,
        bool reverse,
        string title,
        string statusMessage)
    {
        this.provider = provider;
        this.sourceKind = sourceKind;
        this.targetKind = targetKind;
        this.searchKind = searchKind;
        this.title = title;
        this.statusMessage = statusMessage;
        this.relationKind = relationKind;
        this.reverse = reverse;
    }

    public string GetName(ICodeMapNode[] nodes)
    {
        return title;
    }

    /// <summary>
    /// For each selected node of this language and sourceKind, runs a search and links its results.
    /// After all nodes, it sets a no-results message or runs the relations search, then warns if
    /// indexing for this relation is turned off. Exceptions are passed to ReportException and not
    /// rethrown.
    /// </summary>
    public void Invoke(ICodeMapTransaction context, ICodeMapProgress progress)
    {
        try
        {
            // Stays true until the results of some node are applied; it decides between the
            // no-results text and the follow-up relations search.
            bool hasEntry = true;
            CodeSenseProjectWrapper project = provider.service.ProjectManager.GetActiveBackend() as CodeSenseProjectWrapper;
            if (project == null) return;

            bool isEnabled;
            string optionName;
            ICodeMapNode[] nodes = context.SelectedNodes;
            for (int i = 0; i < nodes.Length; i++)
            {
                ICodeMapNode node = nodes[i];
                if (node.LanguageID != typeof(CppLanguageServiceObject).GUID || node.Type != sourceKind)
                    continue;

                ReferenceSearch.Query spec = default(ReferenceSearch.Query);
                spec.Descriptor = CodeMapCommandProvider.ToNodeKey(node);
                spec.Category = (CursorCategory)searchKind;
                ReferenceSearch.Request query = spec.ToRequest(null);
                ReferenceSearch search = new ReferenceSearch(project.backend, project.Service.Settings.Indexing.Search.FindReferencesScope, SearchMode.ReportProgress, new ReferenceSearch.Request[] { query });
                activeSearch = search;

                for (; ; )
                {
                    ReferenceSearch.ProgressInfo status = search.Advance(500);
                    if (status.IsDone)
                    {
                        if (query.Results == null || query.Results.Length == 0)
                            break;

                        // Above the configured threshold the user is asked first. For example,
                        // with a threshold of 100, 250 results trigger the prompt.
                        if (query.Results.Length > provider.service.Settings.CodeMap.TooManyNodesWarningThreshold)
                        {
                            // promptShown is set when the UI delegate starts and dismissed when
                            // the box closes. If the delegate has not started within 5000 ms, the
                            // wait is skipped and all results are added without asking; if it has
                            // started, the code waits without limit for the answer and stops on
                            // No.
                            ManualResetEvent promptShown = new ManualResetEvent(false);
                            ManualResetEvent dismissed = new ManualResetEvent(false);
                            bool proceed = false;
                            provider.service.BeginInvoke(new ThreadStart(delegate
                            {
                                promptShown.Set();
                                proceed = MessageBox.Show("Found " + query.Results.Length.ToString() + " results for '" + node.Name + "'. Displaying all of them may take a long time. Do you want to proceed?", "Clang IntelliSense", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes;
                                dismissed.Set();
                            }));
                            if (promptShown.WaitOne(5000, false))
                            {
                                dismissed.WaitOne();
                                if (!proceed)
                                    break;
                            }
                        }

                        hasEntry = false;
                        foreach (ReferenceSearch.Result result in query.Results)
                        {
                            CppSession.SourceDescriptor key = result.Location.ToSourceDescriptor();
                            // The Unknown kind makes GetOrCreateNode return null, and such results
                            // are skipped.
                            ICodeMapNode target = CodeMapCommandProvider.GetOrCreateNode(context, key, targetKind, provider.service.Settings.CodeMap.StripScopeFromNodeNames);
                            if (target != null)
                            {
                                if (reverse)
                                    context.CreateLinkIfMissing(target, node, relationKind);
                                else
                                    context.CreateLinkIfMissing(node, target, relationKind);
                            }
                        }
                        // One search per selected node: after its results are applied the polling
                        // loop ends.
                        break;
                    }
                    if (progress != null)
                        progress.ReportProgress(status.Text, status.Fraction);
                }
                activeSearch = null;
            }

            // The no-results text suggests widening the scope only when the search does not
            // already cover the entire solution.
            if (hasEntry)
            {
                if (project.Service.Settings.Indexing.Search.FindReferencesScope != CppLanguageServiceSettings.ProjectSearchMode.EntireSolution)
                    context.SetInfoText("No items found. Try expanding reference finding scope to Entire Solution.");
                else
                    context.SetInfoText("No items found.");
            }
            else if (provider.service.Settings.CodeMap.FetchConnectionsToExistingNodes)
                SearchAndApplyReferences(context, progress, project);

            isEnabled = true;
            optionName = null;
            // The Reverse flag is ignored, so the Reverse variants share the "indexing disabled"
            // note of their forward kind.
            switch (searchKind & ~SearchKind.Reverse)
            {
                case SearchKind.Calls:
                    isEnabled = project.Service.Settings.Indexing.GlobalCache.IndexCallTree;
                    optionName = "call";
                    break;
                case SearchKind.BaseTypes:
                    isEnabled = project.Service.Settings.Indexing.GlobalCache.IndexInheritanceTree;
                    optionName = "inheritance";
                    break;
                case SearchKind.Overrides:
                    isEnabled = project.Service.Settings.Indexing.GlobalCache.IndexOverrideTree;
                    optionName = "override";
                    break;
                case SearchKind.DataUses:
                    isEnabled = project.Service.Settings.Indexing.GlobalCache.IndexDataUses;
                    optionName = "data use";
                    break;
            }
            if (!isEnabled)
                context.SetInfoText("Indexing for the " + optionName + " tree is disabled in Language Options. The results will only include recently modified files.");
        }
        catch (Exception e)
        {
            provider.service.InnerService.ReportException(e);
        }
    }

    /// <summary>
    /// Only nodes of sourceKind are offered this command.
    /// </summary>
    public CodeMapNodeType[] SupportedNodeTypes
    {
        get { return new CodeMapNodeType[] { sourceKind }; }
    }

    public string ProgressOpName
    {
        get { return statusMessage; }
    }
}

/// <summary>
/// Shared flow for commands that work from the definition's graph data: Invoke finds the
/// definition, picks a file, loads its graph data and finds the entity key. Subclasses supply the
/// node kinds, names and the CollectResults step.
/// </summary>
internal abstract class CodeMapCommandBase : ReferenceSearchBase, ICodeMapCommand
{
    protected readonly CodeMapCommandProvider provider;

    public abstract CodeMapNodeType[] SupportedNodeTypes { get; }

    public abstract string GetName(ICodeMapNode[] nodes);

    /// <summary>
    /// Receives the selected node, the resolved file, the graph-local key of the selected entity
    /// and the loaded graph. A null or empty return counts as nothing found.
    /// </summary>
    protected abstract ICodeMapNode[] CollectResults(ICodeMapNode node, ProjectCodeSense project, FileHandle location, uint key, Document2 graph, ICodeMapTransaction context, ICodeMapProgress progress);

    public abstract string ProgressOpName { get; }

    protected CodeMapCommandBase(CodeMapCommandProvider provider)
    {
        this.provider = provider;
    }

    /// <summary>
    /// Unlike RelatedNodesCommand, it looks up the project and sets the no-results text or runs the
    /// relations search once for each matching selected node.
    /// </summary>
    public void Invoke(ICodeMapTransaction context, ICodeMapProgress progress)
    {
        bool locationOutdated = false;
        try
        {
            bool hasEntry = true;
            CodeMapNodeType[] kinds = SupportedNodeTypes;
            foreach (ICodeMapNode node in context.SelectedNodes)
            {
                // SupportedNodeTypes may return an empty array, and then every node is skipped.
                if (node.LanguageID != typeof(CppLanguageServiceObject).GUID || !ArrayComparer.ContainsValue<CodeMapNodeType>(kinds, node.Type))
                    continue;

                CodeSenseProjectWrapper project = provider.service.ProjectManager.GetActiveBackend() as CodeSenseProjectWrapper;
                if (project == null) return;

                CppSession.SourceDescriptor target = CodeMapCommandProvider.ToNodeKey(node);
                ReferenceSearch.Query spec = default(ReferenceSearch.Query);
                spec.Descriptor = target;
                spec.Category = (CursorCategory)SearchKind.Definition;
                ReferenceSearch.Request query = spec.ToRequest(null);
                ReferenceSearch search = new ReferenceSearch(project.backend, project.Service.Settings.Indexing.Search.FindReferencesScope, SearchMode.Default, new ReferenceSearch.Request[] { query });
                activeSearch = search;

                for (; ; )
                {
                    ReferenceSearch.ProgressInfo status = search.Advance(500);
                    if (status.IsDone)
                    {
                        FileHandle location = default(FileHandle);
                        ProjectCodeSense searchProject = search.Root;
                        // Uses the first result whose file exists on disk and resolves to a valid
                        // handle.
                        if (searchProject != null && query.Results != null && query.Results.Length != 0)
                        {
                            foreach (ReferenceSearch.Result result in query.Results)
                            {
                                string path = result.Location.Name;
                                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                                {
                                    location = searchProject.ResolveCompletion(path, false, default(FileHandle), out locationOutdated);
                                    if (location.IsValid)
                                        break;
                                }
                            }
                        }

                        // Every early break leaves hasEntry true, so the node ends with the
                        // no-results text.
                        if (!location.IsValid || searchProject == null)
                            break;

                        Document2 graph = searchProject.GetExtendedRdbData(location, null, DependencyFlags.q | DependencyFlags.h, true);
                        if (graph == null || graph.a == null)
                            break;

                        // Finds the graph-local key of the selected entity by matching its global
                        // ID; if none matches, the default pair has no entity and this node
                        // is skipped.
                        KeyValuePair<uint, Document2.EntityEntry> entry = ArrayComparer.FirstOrDefaultWhere<KeyValuePair<uint, Document2.EntityEntry>>(
                            graph.a,
                            new ArrayComparer.PredicateFunc<KeyValuePair<uint, Document2.EntityEntry>, bool>(p => p.Value.SymbolKey == target.path),
                            default(KeyValuePair<uint, Document2.EntityEntry>));
                        if (entry.Value?.SymbolKey == null)
                            break;

                        // The entry's key, not the global symbol key, is what subclasses use to
                        // look things up in the graph.
                        ICodeMapNode[] results = CollectResults(node, searchProject, location, entry.Key, graph, context, progress);
                        if (results == null || results.Length == 0)
                            break;

                        hasEntry = false;
                        break;
                    }
                    if (progress != null)
                        progress.ReportProgress(status.Text, status.Fraction);
                }

                if (hasEntry)
                {
                    if (project.Service.Settings.Indexing.Search.FindReferencesScope != CppLanguageServiceSettings.ProjectSearchMode.EntireSolution)
                        context.SetInfoText("No items found. Try expanding reference finding scope to Entire Solution.");
                    else
                        context.SetInfoText("No items found.");
                }
                else if (provider.service.Settings.CodeMap.FetchConnectionsToExistingNodes)
                    SearchAndApplyReferences(context, progress, project);

                // Cleared after each node, including nodes that found nothing.
                activeSearch = null;
            }
        }
        catch (Exception e)
        {
            provider.service.InnerService.ReportException(e);
        }
    }
}

internal partial class ShowContainingTypeCommand : CodeMapCommandBase
{
    public ShowContainingTypeCommand(CodeMapCommandProvider provider)
        : base(provider)
    {
    }

    /// <summary>
    /// Any of these kinds can have a containing type.
    /// </summary>
    public override CodeMapNodeType[] SupportedNodeTypes
    {
        get { return new CodeMapNodeType[] { CodeMapNodeType.Data, CodeMapNodeType.Method, CodeMapNodeType.Type }; }
    }

    public override string GetName(ICodeMapNode[] nodes)
    {
        return "Show Containing Type";
    }

    public override string ProgressOpName
    {
        get { return "Searching for containing type"; }
    }

    /// <summary>
    /// Goes through the entries of graph.d1.b whose c list has a relation with e equal to key. The
    /// entry's e is looked up in graph.a, and GetTranslationUnitId gives the container's name. Each
    /// break leaves only the inner loop, so the outer loop keeps going: if key turns up in two
    /// entries, two container nodes are returned.
    /// </summary>
    protected override ICodeMapNode[] CollectResults(ICodeMapNode node, ProjectCodeSense project, FileHandle location, uint key, Document2 graph, ICodeMapTransaction context, ICodeMapProgress progress)
    {
        if (graph == null || graph.d1 == null || graph.a == null)
            return null;

        List<ICodeMapNode> results = new List<ICodeMapNode>();
        foreach (KeyValuePair<uint, Document2.EntityDetails.MemberDetails> scope in graph.d1.b)
        {
            if (scope.Value.c == null)
                continue;

            foreach (Document2.EntityDetails.MemberDetails.MemberRelation member in scope.Value.c)
            {
                if (member.e != key)
                    continue;

                Document2.EntityEntry container;
                if (!graph.a.TryGetValue(scope.Value.e, out container))
                    break;

                // A null Name skips this entry; a Size of Medium marks the descriptor as virtual,
                // matching the encoding used in ActivateNodes.
                SymbolInfo reference = project.GetTranslationUnitId(location, container.SymbolKey, scope.Value.e, false);
                if (reference.Name == null)
                    break;

                // The container's node kind comes from the entry's f value; if that maps to
                // Unknown, GetOrCreateNode returns null and the entry is skipped.
                ICodeMapNode containerNode = CodeMapCommandProvider.GetOrCreateNode(context, new CppSession.SourceDescriptor(reference.Name, reference.Size == ItemSize.Medium, null), NodeKindMapper.FromEntityKind(scope.Value.f), provider.service.Settings.CodeMap.StripScopeFromNodeNames);
                if (containerNode == null)
                    break;

                // Sibling links are added only for nodes already on the map, because FindNode is
                // used and no nodes are created here.
                foreach (Document2.EntityDetails.MemberDetails.MemberRelation sibling in scope.Value.c)
                {
                    Document2.EntityEntry entity;
                    if (graph.a.TryGetValue(sibling.e, out entity))
                    {
                        ICodeMapNode siblingNode = context.FindNode(entity.SymbolKey);
                        if (siblingNode != null)
                            context.CreateLinkIfMissing(containerNode, siblingNode, CodeMapLinkType.Contains);
                    }
                }

                results.Add(containerNode);
                // The selected node is linked last; the Contains link goes from the container to
                // the member.
                context.CreateLinkIfMissing(containerNode, node, CodeMapLinkType.Contains);
                break;
            }
        }
        return results.ToArray();
    }
}

internal class AddToWatchCommand : CodeMapCommandBase
{
    public AddToWatchCommand(CodeMapCommandProvider provider)
        : base(provider)
    {
    }

    /// <summary>
    /// Returns an empty array when the edition check fails, so Invoke skips every node and the
    /// command does nothing.
    /// </summary>
    public override CodeMapNodeType[] SupportedNodeTypes
    {
        get
        {
            if (EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
                return new CodeMapNodeType[] { CodeMapNodeType.Data, CodeMapNodeType.Method };
            return new CodeMapNodeType[0];
        }
    }

    public override string GetName(ICodeMapNode[] nodes)
    {
        return "Add to Real-time Watch";
    }

    public override string ProgressOpName
    {
        get { return "Adding to real-time watch"; }
    }

    /// <summary>
    /// A key missing from graph.a throws, and Invoke's catch reports it. The watch is started with
    /// the entity's SymbolKey and h. Returning null makes Invoke take the no-results path: it sets
    /// the no-items text and skips the relations search.
    /// </summary>
    protected override ICodeMapNode[] CollectResults(ICodeMapNode node, ProjectCodeSense project, FileHandle location, uint key, Document2 graph, ICodeMapTransaction context, ICodeMapProgress progress)
    {
        Document2.EntityEntry entity;
        if (!graph.a.TryGetValue(key, out entity))
            throw new Exception("Failed to retireve entity name");

        AppHost.Instance.ActivateRealTimeWatch(new RealtimeWatchRequest.ByClangID
        {
            ClangGlobalID = entity.SymbolKey,
            DemangledName = entity.h,
        });
        return null;
    }
}

internal class ShowTypeContentsCommand : CodeMapCommandBase
{
    public ShowTypeContentsCommand(CodeMapCommandProvider provider)
        : base(provider)
    {
    }

    /// <summary>
    /// Only type nodes have contents to show.
    /// </summary>
    public override CodeMapNodeType[] SupportedNodeTypes
    {
        get { return new CodeMapNodeType[] { CodeMapNodeType.Type }; }
    }

    public override string GetName(ICodeMapNode[] nodes)
    {
        return "Show Type Contents";
    }

    public override string ProgressOpName
    {
        get { return "Searching for type contents"; }
    }

    /// <summary>
    /// Asks graph.d1.e for the relations of the selected key and turns each one found in graph.a
    /// into a node linked from the type with Contains. The named flag is set when h is not empty,
    /// and h is the alternate name. Relations missing from graph.a, and kinds that map to Unknown,
    /// are skipped.
    /// </summary>
    protected override ICodeMapNode[] CollectResults(ICodeMapNode node, ProjectCodeSense project, FileHandle location, uint key, Document2 graph, ICodeMapTransaction context, ICodeMapProgress progress)
    {
        if (graph == null || graph.d1 == null || graph.a == null)
            return null;

        List<ICodeMapNode> results = new List<ICodeMapNode>();
        Document2.EntityDetails.MemberDetails.MemberRelation[] members = graph.d1.e(key);
        if (members != null)
        {
            foreach (Document2.EntityDetails.MemberDetails.MemberRelation member in members)
            {
                Document2.EntityEntry entity;
                if (graph.a.TryGetValue(member.e, out entity))
                {
                    ICodeMapNode memberNode = CodeMapCommandProvider.GetOrCreateNode(context, new CppSession.SourceDescriptor(entity.SymbolKey, !string.IsNullOrEmpty(entity.h), entity.h), NodeKindMapper.FromEntityKind(member.lcj), provider.service.Settings.CodeMap.StripScopeFromNodeNames);
                    if (memberNode != null)
                    {
                        results.Add(memberNode);
                        context.CreateLinkIfMissing(node, memberNode, CodeMapLinkType.Contains);
                    }
                }
            }
        }
        return results.ToArray();
    }
}
