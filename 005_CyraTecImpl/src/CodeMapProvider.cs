/*
 * Code map menu for this backend. It builds a fixed command list: forward and reverse pairs for
 * calls, overrides, inheritance and data uses, plus three other commands. It also supplies the
 * go-to-definition handler. Static helpers convert between graph nodes and symbol identities, find
 * or create nodes, and map symbol record kinds to link kinds. CreateNodeIdentity and
 * FindOrCreateNode together keep a node's location ID, using "???" as the marker for a node that
 * has a definition ID but no text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalleRio;
using Dravidor;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE80;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio;
using System.Windows;
using MeldeTia.Indexer;
using MeldeTia.Tools;
using Microsoft.VisualStudio.OLE.Interop;
using VisualGDBExtensibilityPlugin;
using System.CodeDom;
using CppLanguageService;
using System.Windows.Threading;
using System.Security.Permissions;
using MeldeTia.Tools.Matching;

class CodeMapProvider : ICodeMapMenu
{
	/// <summary>
	/// Taken from the engine ID and returned as CommandSetId.
	/// </summary>
	readonly Guid BackendGuid;
	internal readonly ClangIntelliSenseService languagePackage;
	ICodeMapCommand[] m_Commands;
	public CodeMapProvider(ClangIntelliSenseService engine)
	{
		BackendGuid = engine.EngineId;
		languagePackage = engine;
		// In each pair, the reverse command adds the Reverse flag and sets incoming to true, so
		// links point at the selected node and keep the same meaning. The data pair differs: "Show
		// Referenced Data" starts from a function and creates data nodes, while its reverse starts
		// from data and creates function nodes.
		m_Commands = new ICodeMapCommand[]
		{
			new RelatedNodesCommand(this, CodeMapNodeType.Function, CodeMapNodeType.Function, SymbolKind.FindCalls, CodeMapLinkType.CallsFunction, false, 
				"Show Called Functions", "Locating called functions"),
			new RelatedNodesCommand(this, CodeMapNodeType.Function, CodeMapNodeType.Function, SymbolKind.FindCalls | SymbolKind.Reverse, CodeMapLinkType.CallsFunction, true, 
				"Show Functions Calling This", "Locating calling functions"),

			new RelatedNodesCommand(this, CodeMapNodeType.Function, CodeMapNodeType.Function, SymbolKind.FindOverrides, CodeMapLinkType.OverridesMethod, false, 
				"Show Overridden Methods", "Locating overridden methods"),
			new RelatedNodesCommand(this, CodeMapNodeType.Function, CodeMapNodeType.Function, SymbolKind.FindOverrides | SymbolKind.Reverse, CodeMapLinkType.OverridesMethod, true, 
				"Show Methods Overriding This", "Locating overriding functions"),

			new RelatedNodesCommand(this, CodeMapNodeType.Type, CodeMapNodeType.Type, SymbolKind.FindInheritance, CodeMapLinkType.DerivedFromType, false, 
				"Show Base Types", "Locating base types"),
			new RelatedNodesCommand(this, CodeMapNodeType.Type, CodeMapNodeType.Type, SymbolKind.FindInheritance | SymbolKind.Reverse, CodeMapLinkType.DerivedFromType, true, 
				"Show Derived Types", "Locating derived types"),

			new RelatedNodesCommand(this, CodeMapNodeType.Function, CodeMapNodeType.Data, SymbolKind.FindDataUses, CodeMapLinkType.RefersToData, false, 
				"Show Referenced Data", "Locating referenced data"),
			new RelatedNodesCommand(this, CodeMapNodeType.Data, CodeMapNodeType.Function, SymbolKind.FindDataUses | SymbolKind.Reverse, CodeMapLinkType.RefersToData, true,
			"Show Functions Referencing This", "Locating referencing functions"),

			new CMDFetchAllReferences(this),
			new ShowTypeContentsCommand(this),
			new CMDShowFunctionPointers(this),
		};
	}

	/// <summary>
	/// Only the first node from this language service is handled. A definition search is started
	/// for it, and the results are shown on the UI thread through a posted callback. Returns true
	/// once posted. Returns false if no node matches or if the active backend is not a
	/// CodeSenseBackend.
	/// </summary>
	bool HandleDefinitionLookup(ICodeMapNode[] nodes)
	{
		for (int i = 0; i < nodes.Length; i++)
		{
			ICodeMapNode node = nodes[i];
			if (node.LanguageID != typeof(ClangIntelliSenseService).GUID)
				continue;

			CodeSenseBackend provider = languagePackage.ProjectManager.GetActiveBackend() as CodeSenseBackend;
			if (provider == null)
				return false;

			SourceFileUtils.SymbolSource key = CreateNodeIdentity(node);
			GlobalSymbolSearch.SearchSpec query = new GlobalSymbolSearch.SearchSpec(new GlobalSymbolSearch.SearchTarget { Source = key, Kind = SymbolKind.FindLinkedDefinitions }, null);
			GlobalSymbolSearch engine = new GlobalSymbolSearch(provider, provider.Plugin.Settings.Indexing.Search.FindDefinitionScope, new GlobalSymbolSearch.SearchSpec[] { query });
			provider.Plugin.PostToUiThread(() =>
			{
				// A node that carried a location ID is looked up by definition ID, and any other
				// node by its unique ID.
				SearchTargetKind target = new SearchTargetKind
				{
					SymbolId = key.ID,
					Mode = key.HasDefID ? SymbolLookupMode.ByDefinitionId : SymbolLookupMode.ByUniqueId,
					Name = node.Name
				};
				provider.Plugin.Telemetry.ShowSearchResults(provider, engine, target, query, false, true);
			});
			return true;
		}
		return false;
	}

	CodeMapGoToHandler ICodeMapMenu.GoToHandler
	{
		get { return HandleDefinitionLookup; }
	}
	public ICodeMapCommand[] Commands
	{
		get { return m_Commands; }
	}
	public Guid CommandSetId
	{
		get { return BackendGuid; }
	}
	public int CommandId
	{
		get { return 1792; }
	}
	public static SourceFileUtils.SymbolSource CreateNodeIdentity(ICodeMapNode node)
	{
		// HasDefID is true for any non-empty location ID, including the "???" marker, but "???"
		// becomes a null DefPreText. For example, a key with HasDefID true and an empty DefPreText
		// is stored on its node as "???". It is read back as HasDefID true with DefPreText null.
		string id = node.IDForLocationSearches;
		bool searchByID = !string.IsNullOrEmpty(id);
		if (id == "???")
			id = null;
		return new SourceFileUtils.SymbolSource
		{
			ID = node.UniqueID,
			DefPreText = id,
			HasDefID = searchByID
		};
	}

	/// <summary>
	/// The SymbolKindInfo.IsFunction check runs first, so any kind it accepts is Function even if
	/// it is also listed below. Classes and structs become Type. Variables, fields and parameters
	/// become Data. Anything else is Unknown, which FindOrCreateNode rejects.
	/// </summary>
	static internal CodeMapNodeType ToNodeType(SymbolKind2 type)
	{
		if (SymbolKindInfo.IsFunction(type))
			return CodeMapNodeType.Function;

		switch (type)
		{
			case SymbolKind2.Class:
			case SymbolKind2.Struct:
				return CodeMapNodeType.Type;

			case SymbolKind2.Variable:
			case SymbolKind2.Field:
			case SymbolKind2.Parameter:
			case SymbolKind2.FunctionPointerVariable:
			case SymbolKind2.FunctionPointerField:
			case SymbolKind2.FunctionPointerParameter:
				return CodeMapNodeType.Data;
		}
		return CodeMapNodeType.Unknown;
	}

	/// <summary>
	/// An existing node is returned unchanged, and its name and type are not updated. Only a new
	/// node gets its name, type and location ID set.
	/// </summary>
	static internal ICodeMapNode FindOrCreateNode(ICodeMapTransaction transaction, SourceFileUtils.SymbolSource key, CodeMapNodeType type, bool stripScope)
	{
		if (type == CodeMapNodeType.Unknown)
			return null;
		ICodeMapNode rv = transaction.FindNode(key.ID);
		if (rv == null)
		{
			rv = transaction.CreateNode(key.ID);
			// With scope stripping on, the name is the parsed short form and the full display name
			// moves to Description.
			if (stripScope)
			{
				rv.Name = RdbInfoBlock.RdbTypeInfo.ParseName(key.GetDisplayName(), null, 0);
				rv.Description = key.GetDisplayName();
			}
			else
				rv.Name = key.GetDisplayName();
			rv.Type = type;
			if (key.HasDefID)
				rv.IDForLocationSearches = string.IsNullOrEmpty(key.DefPreText) ? "???" : key.DefPreText;
		}
		return rv;
	}
	public int Priority
	{
		get { return 32774; }
	}

	/// <summary>
	/// Functions ask for calls, overrides and pointer records, and types ask for inheritance
	/// records. Data and other node types keep the default Kinds.
	/// </summary>
	internal static SourceFileUtils.SymbolTag CreateNodeDescriptor(ICodeMapNode node)
	{
		SourceFileUtils.SymbolSource key = CreateNodeIdentity(node);
		SourceFileUtils.SymbolTag tag = new SourceFileUtils.SymbolTag { HasDefID = key.HasDefID, ID = key.ID };
		switch (node.Type)
		{
			case CodeMapNodeType.Function:
				tag.Kinds = SymbolRecordKind.function_call | SymbolRecordKind.overridden_method | SymbolRecordKind.pointer;
				break;
			case CodeMapNodeType.Type:
				tag.Kinds = SymbolRecordKind.inheritance;
				break;
		}
		return tag;
	}

	internal static void CreateLinks(ICodeMapTransaction transaction, ICodeMapNode[] nodes, IEnumerable<GlobalSymbolSearch.SymbolRecord> records)
	{
		if (records == null)
			return;
		foreach (GlobalSymbolSearch.SymbolRecord record in records)
		{
			if (record.Line >= 0 && record.Line < nodes.Length && record.Column >= 0 && record.Column < nodes.Length)
			{
				CodeMapLinkType linkType = ToLinkType(record.Kind);
				if (linkType != CodeMapLinkType.Unknown)
					transaction.CreateLinkIfMissing(nodes[record.Line], nodes[record.Column], linkType);
			}
		}
	}

	/// <summary>
	/// Pointer records become RefersToData. Kinds not listed give Unknown, which CreateLinks
	/// ignores.
	/// </summary>
	internal static CodeMapLinkType ToLinkType(SymbolRecordKind linkType)
	{
		switch (linkType)
		{
			case SymbolRecordKind.function_call:
				return CodeMapLinkType.CallsFunction;
			case SymbolRecordKind.overridden_method:
				return CodeMapLinkType.OverridesMethod;
			case SymbolRecordKind.inheritance:
				return CodeMapLinkType.DerivedFromType;
			case SymbolRecordKind.pointer:
				return CodeMapLinkType.RefersToData;
		}
		return CodeMapLinkType.Unknown;
	}

	/// <summary>
	/// Visibility follows the AlwaysShowBackupCommand setting.
	/// </summary>
	public bool IsVisible
	{
		get { return languagePackage.Settings.CodeMap.AlwaysShowBackupCommand; }
	}
}
