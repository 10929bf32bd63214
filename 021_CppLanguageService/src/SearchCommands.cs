/*
 * Runs relationship queries for the code map. CallGraphCommand asks the index for one relation of
 * each selected node and links the results in, and SearchCommandBase.RunDefaultSearch can then
 * fetch the relations among every node already on the graph. Both poll a FindReferencesRequest
 * every 500 ms while reporting progress, and they keep it in activeSearch for that time so that
 * CancelSearch can stop it.
 */
using CppLanguageService;
using CppProjectEngine.Settings;
using System;
using System.Threading;
using System.Windows.Forms;

internal class SearchCommandBase
{
	protected FindReferencesRequest activeSearch;

	public void CancelSearch()
	{
		// The field is read into a local once, so a reset to null between the check and the call
		// does not reach the Cancel call.
		FindReferencesRequest search = activeSearch;
		if (search != null)
			search.Cancel();
	}

	/// <summary>
	/// Sends every node on the graph as a NodeInfo and asks for the relationships among them.
	/// AddRelationships receives the same array because the returned edges refer to nodes by their
	/// index in it.
	/// </summary>
	protected void RunDefaultSearch(ICodeMapNode graph, IProgressSink progress, ProjectCodeSense project)
	{
		CodeMapNode[] nodes = graph.GetAllNodes();
		if (nodes == null)
			return;

		FindReferencesRequest.QueryBuilder builder = default(FindReferencesRequest.QueryBuilder);
		builder.Command = CommandId2.Relationships;
		builder.Nodes = DelegateHelpers.ConvertAll<CodeMapNode, Locations.NodeInfo>(nodes, CodeMapProvider.CreateNodeInfo);
		FindReferencesRequest.QueryItem item = builder.Build(null);
		var request = new FindReferencesRequest(project.Engine, project.Owner.Settings.Indexing.Search.FindReferencesScope, SearchFilter.Relationships, new FindReferencesRequest.QueryItem[] { item });
		activeSearch = request;

		while (true)
		{
			FindReferencesRequest.QueryPage page = request.WaitForResults(500);
			if (page.IsComplete)
			{
				CodeMapProvider.AddRelationships(graph, nodes, item.Edges);
				break;
			}

			if (progress != null)
				progress.ReportProgress(page.Done, page.Total);
		}

		activeSearch = null;
	}
}

internal class CallGraphCommand : SearchCommandBase, ICommandHandler
{
	private CodeMapProvider provider;
	private RelationKind sourceKind;
	private RelationKind targetKind;
	private CommandId2 command;
	private string commandText;
	private string progressText;
	private RelationFlag linkFlag;
	/// <summary>
	/// When true, links run from each result to the selected node, so "Show Functions Calling This"
	/// draws caller to callee; when false, they run from the selected node to each result.
	/// </summary>
	private bool reverse;

	public CallGraphCommand(CodeMapProvider provider, RelationKind sourceKind, RelationKind targetKind, CommandId2 command, RelationFlag linkFlag, bool reverse, string commandText, string progressText)
	{
		this.provider = provider;
		this.sourceKind = sourceKind;
		this.targetKind = targetKind;
		this.command = command;
		this.commandText = commandText;
		this.progressText = progressText;
		this.linkFlag = linkFlag;
		this.reverse = reverse;
	}

	public string GetCommandText(CodeMapNode[] nodes)
	{
		return commandText;
	}

	/// <summary>
	/// Only selected nodes of this service whose kind equals sourceKind are queried, and their
	/// results become nodes of targetKind. With no ProjectCodeSense project active, nothing runs.
	/// </summary>
	public void RunSearch(ICodeMapNode graph, IProgressSink progress)
	{
		try
		{
			bool nothingFound = true;
			var project = provider.languageService.ProjectManager.GetActiveProject() as ProjectCodeSense;
			if (project == null)
				return;

			foreach (CodeMapNode node in graph.GetSelectedNodes())
			{
				if (node.GetLanguageGuid() != typeof(CppLanguageServiceObject).GUID || node.GetKind() != sourceKind)
					continue;

				FindReferencesRequest.QueryBuilder builder = default(FindReferencesRequest.QueryBuilder);
				builder.Symbol = CodeMapProvider.CreateLocation(node);
				builder.Command = command;
				FindReferencesRequest.QueryItem item = builder.Build(null);
				var request = new FindReferencesRequest(project.Engine, project.Owner.Settings.Indexing.Search.FindReferencesScope, SearchFilter.Relationships, new FindReferencesRequest.QueryItem[] { item });
				activeSearch = request;

				while (true)
				{
					FindReferencesRequest.QueryPage page = request.WaitForResults(500);
					if (page.IsComplete)
					{
						if (item.Results == null || item.Results.Length == 0)
							break;

						// For example, with a threshold of 100 and 250 results, the user is asked
						// on the UI thread before any node is added. If the UI callback has not
						// started within 5 seconds, the results are added without asking. Once the
						// callback starts, this thread waits for the answer with no time limit,
						// and answering No skips this node's results.
						if (item.Results.Length > provider.languageService.Settings.CodeMap.TooManyNodesWarningThreshold)
						{
							var ready = new ManualResetEvent(false);
							var answered = new ManualResetEvent(false);
							bool confirmed = false;
							provider.languageService.BeginInvoke(new ThreadStart(() =>
							{
								ready.Set();
								confirmed = MessageBox.Show("Found " + item.Results.Length.ToString() + " results for '" + node.GetName() + "'. Displaying all of them may take a long time. Do you want to proceed?", "Clang IntelliSense", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes;
								answered.Set();
							}));

							if (ready.WaitOne(5000, false))
							{
								answered.WaitOne();
								if (!confirmed)
									break;
							}
						}

						nothingFound = false;
						foreach (FindReferencesRequest.QueryHit hit in item.Results)
						{
							Locations.SymbolRef symbol = hit.Location.ToSymbolRef();
							CodeMapNode target = CodeMapProvider.GetOrCreateNode(graph, symbol, targetKind, provider.languageService.Settings.CodeMap.StripScopeFromNodeNames);
							if (target != null)
							{
								if (reverse)
									graph.AddLink(target, node, linkFlag);
								else
									graph.AddLink(node, target, linkFlag);
							}
						}
						break;
					}

					if (progress != null)
						progress.ReportProgress(page.Done, page.Total);
				}

				activeSearch = null;
			}

			// The message and the follow-up search run once, after all nodes are processed. The
			// scope hint is shown unless the search already covers the entire solution.
			if (nothingFound)
			{
				if (project.Owner.Settings.Indexing.Search.FindReferencesScope != CppLanguageServiceSettings.ProjectSearchMode.EntireSolution)
					graph.ShowMessage("No items found. Try expanding reference finding scope to Entire Solution.");
				else
					graph.ShowMessage("No items found.");
			}
			else if (provider.languageService.Settings.CodeMap.FetchConnectionsToExistingNodes)
				RunDefaultSearch(graph, progress, project);

			bool indexed = true;
			string treeName = null;
			// Only a command equal to one of these four values is checked against its index
			// setting; any other value leaves indexed true and shows no warning.
			switch (command)
			{
				case CommandId2.CalledFunctions:
					indexed = project.Owner.Settings.Indexing.GlobalCache.IndexCallTree;
					treeName = "call";
					break;
				case CommandId2.BaseTypes:
					indexed = project.Owner.Settings.Indexing.GlobalCache.IndexInheritanceTree;
					treeName = "inheritance";
					break;
				case CommandId2.OverriddenMethods:
					indexed = project.Owner.Settings.Indexing.GlobalCache.IndexOverrideTree;
					treeName = "override";
					break;
				case CommandId2.ReferencedData:
					indexed = project.Owner.Settings.Indexing.GlobalCache.IndexDataUses;
					treeName = "data use";
					break;
			}

			if (!indexed)
				graph.ShowMessage("Indexing for the " + treeName + " tree is disabled in Language Options. The results will only include recently modified files.");
		}
		catch (Exception ex)
		{
			provider.languageService.InnerService.ReportException(ex);
		}
	}

	public RelationKind[] RelationKinds
	{
		get { return new RelationKind[] { sourceKind }; }
	}

	public string ProgressText
	{
		get { return progressText; }
	}
}
