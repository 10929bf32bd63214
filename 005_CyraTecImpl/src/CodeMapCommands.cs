/*
 * Code map commands that run global symbol searches and add the results to the graph as nodes and
 * links. ReferenceSearchBase keeps the running search in a shared field so Abort can cancel it.
 * Its CollectReferences links nodes that are already on the graph. RelatedNodesCommand is set up
 * with a required node type, a search kind, a link type and a direction. It searches once per
 * matching selected node, may ask the user before adding a large result set, creates nodes and
 * links, and can then collect references among all nodes.
 */
using System;
using System.Linq;
using GalleRio;
using Dravidor;
using MeldeTia.Tools;
using System.Threading;
using System.Windows.Interop;
using Microsoft.VisualStudio;
using MeldeTia.Tools.Threading;
using System.Windows.Forms;
using CppLanguageService;

class ReferenceSearchBase 
{
	/// <summary>
	/// Set while a search loop runs and reset to null after it finishes; Abort cancels whatever
	/// search it holds.
	/// </summary>
	protected GlobalSymbolSearch activeSearch;
	public void Abort()
	{
		// Read into a local so the null check and Cancel act on the same search object.
		GlobalSymbolSearch engine = activeSearch;
		if (engine != null)
			engine.Cancel();
	}
	/// <summary>
	/// One search covers a descriptor for every graph node, using
	/// FindReferencesToLinkedDefinitions. When it completes, the links come from query.Keys through
	/// CodeMapProvider.CreateLinks. If the transaction returns no node array, nothing happens.
	/// </summary>
	protected void CollectReferences(ICodeMapTransaction transaction, ICodeMapProgress progress, CodeSenseBackend provider)
	{
		ICodeMapNode[] nodes = transaction.GetAllGraphNodes();
		if (nodes != null)
		{
			GlobalSymbolSearch.SearchTarget ctx;
			ctx = new GlobalSymbolSearch.SearchTarget { Kind = SymbolKind.FindReferencesToLinkedDefinitions, Tags = ArrayExtensions.Map(nodes, CodeMapProvider.CreateNodeDescriptor) };

			GlobalSymbolSearch.SearchSpec query = ctx.ToSpec(null);
			GlobalSymbolSearch engine = new GlobalSymbolSearch(provider, provider.Plugin.Settings.Indexing.Search.FindReferencesScope, new GlobalSymbolSearch.SearchSpec[] { query });
			activeSearch = engine;
			while (true)
			{
				// The engine is advanced in steps of 500 until IsDone. Progress is reported only
				// for steps that have not finished, and only if a progress sink was given.
				GlobalSymbolSearch.SearchProgress status = engine.Advance(500);
				if (status.IsDone)
				{
					CodeMapProvider.CreateLinks(transaction, nodes, query.Keys);
					break;
				}
				if (progress != null)
					progress.ReportProgress(status.Message, status.Fraction);
			}
			activeSearch = null;
		}
	}
}
 
class RelatedNodesCommand : ReferenceSearchBase, ICodeMapCommand
{
	CodeMapProvider m_MasterService;

	CodeMapNodeType m_RequiredNodeType, m_CreateNodeType;
	SymbolKind m_RootType;
	string m_Name;
	string m_ProgressOpName;
	CodeMapLinkType m_LinkType;
	bool m_AreIncomingCalls;
	/// <summary>
	/// The areIncomingCalls argument sets the link direction. When it is true, links run from each
	/// found node to the selected node, which the reverse variants use.
	/// </summary>
	public RelatedNodesCommand(CodeMapProvider service, CodeMapNodeType from, CodeMapNodeType create, SymbolKind rootType, CodeMapLinkType linkType, bool areIncomingCalls, string name, string progressOpName)
	{
		m_MasterService = service;
		m_RequiredNodeType = from;
		m_CreateNodeType = create;
		m_RootType = rootType;
		m_Name = name;
		m_ProgressOpName = progressOpName;
		m_LinkType = linkType;
		m_AreIncomingCalls = areIncomingCalls;
	}
	public string GetName(ICodeMapNode[] nodes)
	{
		return m_Name;
	}
	public void Invoke(ICodeMapTransaction transaction, ICodeMapProgress progress)
	{
		try
		{
			bool noResultsFound = true;

			CodeSenseBackend provider = m_MasterService.languagePackage.ProjectManager.GetActiveBackend() as CodeSenseBackend;
			if (provider == null)
				return;

			ICodeMapNode[] nodes = transaction.SelectedNodes;
			for (int i = 0; i < nodes.Length; i++)
			{
				ICodeMapNode node = nodes[i];
				// Nodes from other language services, or of a type other than the required one,
				// are skipped without a search.
				if (node.LanguageID != typeof(ClangIntelliSenseService).GUID)
					continue;
				if (node.Type != m_RequiredNodeType)
					continue;

				GlobalSymbolSearch.SearchTarget ctx = new GlobalSymbolSearch.SearchTarget { Source = CodeMapProvider.CreateNodeIdentity(node), Kind = m_RootType };
				GlobalSymbolSearch.SearchSpec query = ctx.ToSpec(null);
				GlobalSymbolSearch engine = new GlobalSymbolSearch(provider, provider.Plugin.Settings.Indexing.Search.FindReferencesScope, new GlobalSymbolSearch.SearchSpec[] { query });
				activeSearch = engine;
				while (true)
				{
					GlobalSymbolSearch.SearchProgress status = engine.Advance(500);
					if (status.IsDone)
					{
						if (query.Hits == null || query.Hits.Length == 0)
							break;
						// Large result sets trigger a Yes/No prompt on the UI thread while this
						// thread waits for the answer.
						if(query.Hits.Length > m_MasterService.languagePackage.Settings.CodeMap.TooManyNodesWarningThreshold)
						{
							// eventHandle signals that the UI callback has started, and exitEvent
							// signals that the dialog has closed. If the callback does not start
							// within 5000 ms, the hits are added without asking. Once it has
							// started, the wait for the answer has no limit, and answering No
							// skips this node's hits.
							System.Threading.ManualResetEvent eventHandle = new System.Threading.ManualResetEvent(false);
							System.Threading.ManualResetEvent exitEvent = new System.Threading.ManualResetEvent(false);
							bool result = false;
							m_MasterService.languagePackage.PostToUiThread(()=>
							{
								eventHandle.Set();
								result = MessageBox.Show("Found " + query.Hits.Length.ToString() + " results for '" + node.Name + "'. Displaying all of them may take a long time. Do you want to proceed?", "Clang IntelliSense", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
								exitEvent.Set();
							});
							if(eventHandle.WaitOne(5000, false))
							{
								exitEvent.WaitOne();
								if (!result)
									break;
							}
						}
						// Cleared only when hits are actually added, so a declined prompt or an
						// empty search still counts as no results.
						noResultsFound = false;
						foreach (var item in query.Hits)
						{
							SourceFileUtils.SymbolMatch target = item.Symbol;
							SourceFileUtils.SymbolSource refID = target.GetID();

							// An existing node with the same ID is reused. A null result, when the
							// node type is Unknown, adds no link.
							ICodeMapNode referencingNode = CodeMapProvider.FindOrCreateNode(transaction, refID, m_CreateNodeType, m_MasterService.languagePackage.Settings.CodeMap.StripScopeFromNodeNames);
							if (referencingNode != null)
							{
								if (m_AreIncomingCalls)
									transaction.CreateLinkIfMissing(referencingNode, node, m_LinkType);
								else
									transaction.CreateLinkIfMissing(node, referencingNode, m_LinkType);
							}
						}
						break;
					}
					if (progress != null)
						progress.ReportProgress(status.Message, status.Fraction);
				}
				activeSearch = null;
			}
			if (noResultsFound)
			{
				// The hint about widening the scope appears only when the search was not already
				// solution-wide.
				if (provider.Plugin.Settings.Indexing.Search.FindReferencesScope != CppLanguageServiceSettings.ProjectSearchMode.AllProjects)
					transaction.SetInfoText("No items found. Try expanding reference finding scope to Entire Solution.");
				else
					transaction.SetInfoText("No items found.");
			}
			else if (m_MasterService.languagePackage.Settings.CodeMap.FetchConnectionsToExistingNodes)
				CollectReferences(transaction, progress, provider);

			// bShowHint holds the indexing setting for the tree being searched, and the message
			// appears when that setting is off. Kinds not listed leave it true, so they never get
			// the message.
			bool bShowHint = true;
			string treeName = null;
			// The switch ignores the Reverse flag, so reverse variants share the indexing hint of
			// their forward kind.
			switch (m_RootType & ~SymbolKind.Reverse)
			{
				case SymbolKind.FindCalls:
					bShowHint = provider.Plugin.Settings.Indexing.GlobalCache.IndexCallTree;
					treeName = "call";
					break;
				case SymbolKind.FindInheritance:
					bShowHint = provider.Plugin.Settings.Indexing.GlobalCache.IndexInheritanceTree;
					treeName = "inheritance";
					break;
				case SymbolKind.FindOverrides:
					bShowHint = provider.Plugin.Settings.Indexing.GlobalCache.IndexOverrideTree;
					treeName = "override";
					break;
				case SymbolKind.FindDataUses:
					bShowHint = provider.Plugin.Settings.Indexing.GlobalCache.IndexDataUses;
					treeName = "data use";
					break;
			}

			if (!bShowHint)
				transaction.SetInfoText("Indexing for the " + treeName + " tree is disabled in Language Options. The results will only include recently modified files.");
		}
		catch (Exception ex)
		{
			ClangIntelliSenseService.ReportException(ex, true);
		}

	}

	public CodeMapNodeType[] SupportedNodeTypes
	{
		// A new array is returned on each call, holding only the required node type.
		get { return new CodeMapNodeType[] { m_RequiredNodeType }; }
	}

	public string ProgressOpName
	{
		get { return m_ProgressOpName; }
	}
}
