/*
 * Presents a tree of AnalysisResult nodes to the shell as a project hierarchy. Each node is
 * wrapped in a HierarchyItem with a uint item ID, and the wrappers are indexed both by ID and by
 * normalized canonical path. Registration walks children recursively and subscribes to collection
 * and property changes. The shell's advised event sinks then receive item-added, item-deleted,
 * property-changed or invalidate notifications. Property queries are answered from live wrappers,
 * from extended IDs given to documents outside the tree, or from records kept for removed items.
 * Commands, context menus, clipboard and drag-and-drop go through command tables built in the
 * constructor and through selected DragItem nodes resolved into candidates for an ISymbolMapper
 * target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Abstractions;
using VisualGDB.VSPackage;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using IDataObject = Microsoft.VisualStudio.OLE.Interop.IDataObject;
using IDropSource = Microsoft.VisualStudio.Shell.Interop.IDropSource;
using POINTS = Microsoft.VisualStudio.Shell.Interop.POINTS;

//Basic skeleton for a project that supports projects tree
[ComVisible(true)]
public abstract class ProjectHierarchy : IVsUIHierarchy, IVsHierarchy, IVsPersistHierarchyItem2, IVsPersistHierarchyItem, IVsHierarchyDeleteHandler, IVsHierarchyDropDataSource, IVsHierarchyDropDataTarget, IVsUIHierWinClipboardHelperEvents
{
	/// <summary>
	/// Short aliases for shell HRESULTs and special item IDs. NilItemId is the answer for "no such
	/// child or sibling" and the target for open documents whose node has disappeared.
	/// </summary>
	internal const int ResultSuccess = VSConstants.S_OK;
	internal const int ResultNotImplemented = VSConstants.E_NOTIMPL;
	internal const int ResultFailure = VSConstants.E_FAIL;
	internal const uint RootItemId = VSConstants.VSITEMID_ROOT;
	internal const uint NilItemId = VSConstants.VSITEMID_NIL;

	/// <summary>
	/// Menu IDs used with the main shell menu group when a selection's command handler names no
	/// group of its own. ExecWithMenuIfAny chooses between the project, folder, single-item and
	/// multi-item menus.
	/// </summary>
	const int ProjectNodeMenuId = 0x402;
	const int FolderNodeMenuId = 0x431;
	const int ItemNodeMenuId = 0x417;
	const int MultiItemMenuId = 0x419;

	/// <summary>
	/// Returned by ConvertItemType as the type GUID for ItemType.SavedSearch nodes.
	/// </summary>
	private static readonly Guid SavedSearchItemTypeGuid = new Guid("7AC8028F-AEC1-405D-9DB9-9E81BE2A623B");

	#region Service provider
	/// <summary>
	/// SetSite assigns both providers, and every GetService2 lookup goes through serviceProvider,
	/// so no service call works until SetSite has run. The constructor calls it first.
	/// </summary>
	protected IOleServiceProvider siteProvider;
	protected ServiceProvider serviceProvider;
	protected readonly VisualGDBPackageCommon package;

	/// <summary>
	/// Looks up the service registered under _Service and casts it to _Iface. A service that exists
	/// but does not implement _Iface throws InvalidCastException rather than returning null.
	/// </summary>
	public _Iface GetService2<_Service, _Iface>() => (_Iface) serviceProvider.GetService(typeof(_Service));
	/// <summary>
	/// Replaces both providers on each call.
	/// </summary>
	public virtual int SetSite(IOleServiceProvider site)
	{
		this.siteProvider = site;
		this.serviceProvider = new ServiceProvider(siteProvider);
		return ResultSuccess;
	}
	public int GetSite(out IOleServiceProvider site)
	{
		site = this.siteProvider;
		return ResultSuccess;
	}
	/// <summary>
	/// Never vetoes closing.
	/// </summary>
	public int QueryClose(out int pfCanClose)
	{
		pfCanClose = 1;
		return ResultSuccess;
	}

	/// <summary>
	/// The clipboard helper is unadvised only if GetClipboardHelper ever created it. Clearing the
	/// field means a later clipboard operation would advise again with a new cookie. Overrides
	/// should call this base method so the tracker is disposed.
	/// </summary>
	public virtual int Close()
	{
		documentTracker.Dispose();
		if (_clipboardHelper != null)
			_clipboardHelper.UnadviseClipboardHelperEvents(_clipboardHelperEventsHandle);
		_clipboardHelper = null;
		return ResultSuccess;
	}
	#endregion

	#region Item collection
	/// <summary>
	/// Wrapper for the top node, always registered under RootItemId. ReplaceRootNode swaps its
	/// node, but this object is kept.
	/// </summary>
	private readonly HierarchyItem _rootItem;
	/// <summary>
	/// The shell sets the parent hierarchy and the parent item ID through SetProperty on the root.
	/// GetProperty returns them, and OpenDocumentEditor passes them as the owner of editors it
	/// opens.
	/// </summary>
	private IVsHierarchy _parentHierarchy;
	private int _parentNodeId;
	/// <summary>
	/// Nesting depth of live UpdateScope instances. UpdateItemIDs runs only when the outermost
	/// scope ends, so a recursive registration of a whole subtree reconciles open documents only
	/// once.
	/// </summary>
	private int _delayedItemIDUpdateDepth;
	/// <summary>
	/// Shared through the icon set's cache, so hierarchies using the same HierarchyIconSet reuse
	/// one list. When no icons are given it stays null, and the VSHPROPID_IconImgList query then
	/// fails through GetProperty's catch.
	/// </summary>
	private System.Windows.Forms.ImageList _iconList;
	public readonly Guid projectGuid;
	private readonly Type[] _standardCommandDefinitionTypes;
	/// <summary>
	/// Set through SetProperty(VSHPROPID_Caption) on any item. Once set, it is the caption of every
	/// extended item.
	/// </summary>
	private string _caption;
	private bool _fileChangesIgnored;
	public readonly ItemOpener documentTracker;
	/// <summary>
	/// Drop data captured by DragEnter so that DragOver does not reread the data object on every
	/// move. DragLeave and Drop clear it.
	/// </summary>
	private ProjectReferenceResolver _activeDragOperation;
	private IVsUIHierWinClipboardHelper _clipboardHelper;
	/// <summary>
	/// Cookie from AdviseClipboardHelperEvents, needed by Close to unadvise.
	/// </summary>
	private uint _clipboardHelperEventsHandle;

	/// <summary>
	/// Only currently registered wrappers are here. IDs of removed nodes move to _deletedNodeIdMap,
	/// and extended IDs live in _extendedItemIdMap.
	/// </summary>
	readonly Dictionary<uint, HierarchyItem> _itemIdMap = new Dictionary<uint, HierarchyItem>();
	/// <summary>
	/// Keys are canonical paths normalized by PathUtil2 and compared case-insensitively. Several
	/// nodes may share one path, and lookups take whichever wrapper First() yields from the set.
	/// </summary>
	readonly Dictionary<string, HashSet<HierarchyItem>> _pathToNode = new Dictionary<string, HashSet<HierarchyItem>>(StringComparer.InvariantCultureIgnoreCase);
	readonly CallbackRegistry<IVsHierarchyEvents> _eventSinks = new CallbackRegistry<IVsHierarchyEvents>();
	/// <summary>
	/// One counter feeds both tree-node IDs and extended document IDs, starting at 1. The two kinds
	/// therefore never share a value, and no ID is handed out twice while the counter does not
	/// wrap. The root is the exception and uses RootItemId.
	/// </summary>
	uint _itemIdCounter = 1;
	/// <summary>
	/// Maps a command group GUID to a table from command ID to either an enum value (fixed
	/// commands) or a shared CommandEntry (dynamic ranges). QueryStandardCommands reads it.
	/// </summary>
	readonly Dictionary<Guid, Dictionary<uint, object>> _commandTables = new Dictionary<Guid, Dictionary<uint, object>>();
	/// <summary>
	/// Extended IDs are for documents that have no node in the tree. The reverse map keys on the
	/// exact path string, so GetOrAddItemId gives the same ID for the same path but not for a path
	/// spelled differently.
	/// </summary>
	readonly Dictionary<uint, DocumentRef> _extendedItemIdMap = new Dictionary<uint, DocumentRef>();
	readonly Dictionary<string, uint> _extendedItemMapByPath = new Dictionary<string, uint>();
	/// <summary>
	/// Remembers the parent of each unregistered ID, so the shell can still ask for
	/// VSHPROPID_Parent after an item was deleted.
	/// </summary>
	readonly Dictionary<uint, RemovedItemInfo> _deletedNodeIdMap = new Dictionary<uint, RemovedItemInfo>();
	/// <summary>
	/// IDs given the cut highlight by StandardCopyOrCut, to be un-highlighted when the clipboard is
	/// pasted or cleared.
	/// </summary>
	readonly HashSet<uint> _cutHighlightedItems = new HashSet<uint>();

	/// <summary>
	/// Root-only hook consulted by GetProperty before the common properties; any non-null result
	/// wins. The automation adapters also call it with VSHPROPID_ExtObject to find their containing
	/// project.
	/// </summary>
	protected abstract object GetCustomProperty(__VSHPROPID propId);
	public abstract IRemoteFileAccessManager RemoteFileAccessManager { get; }
	public abstract int ParseCanonicalName(string name, out uint itemId);
	public abstract HierarchyNode2 ActiveItemReference { get; }

	public AnalysisResult RootNode => _rootItem.Node;

	public ProjectHierarchy(AnalysisResult rootNode, HierarchyIconSet icons, Guid projectGuid, Type[] commandSetTypes, VisualGDBPackageCommon package)
	{
		this.package = package;
		// The site is set before ItemOpener is created, because the manager is given
		// siteProvider.
		SetSite((IOleServiceProvider)((System.IServiceProvider)package).GetService(typeof(IOleServiceProvider)));
		documentTracker = new ItemOpener(siteProvider, this, package);
		// The image list is built once per icon set. Each public static field of IconType is
		// resolved through the icon library and converted to a bitmap, so an icon's index is its
		// position in the order GetFields returns the fields.
		if (icons != null)
		{
			var imageList = icons.GetCachedImageList() as System.Windows.Forms.ImageList;
			if (imageList == null)
			{
				imageList = new System.Windows.Forms.ImageList { ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit };
				foreach (FieldInfo field in icons.IconType.GetFields(BindingFlags.Static | BindingFlags.Public))
				{
					PortableImageSource image = AppHost.GUIService.IconLibrary.ResolveIcon(field.GetValue(null));
					imageList.Images.Add(ToBitmap(image));
				}
				icons.SetCachedImageList(imageList);
			}
			_iconList = imageList;
		}
		this.projectGuid = projectGuid;
		_standardCommandDefinitionTypes = commandSetTypes;
		// RegisterItem walks the whole initial tree from here, giving descendants IDs from the
		// counter, which starts at 1.
		_rootItem = new HierarchyItem(this, rootNode, RootItemId, null);
		RegisterItem(_rootItem);
		// StandardCommand, DebugCommandSet and any extra types each get a table keyed by the
		// type's GUID, with every enum member keyed by its numeric value. EnsureNotNull allows
		// commandSetTypes to be null. A type listed twice replaces its earlier table.
		// Enum.GetValues throws for a non-enum type.
		foreach (Type type in new[] { typeof(StandardCommand), typeof(DebugCommandSet) }.Concat(_standardCommandDefinitionTypes.EnsureNotNull()))
		{
			var table = _commandTables[type.GUID] = new Dictionary<uint, object>();
			foreach (object value in Enum.GetValues(type))
				table[Convert.ToUInt32(value)] = value;
		}
		// Runs after the enum tables are built, so the dynamic range's CommandEntry objects
		// overwrite any same-numbered entries already in the CommandId table.
		RegisterCommandRange(CommandId.DynamicCommandBase);
	}

	/// <summary>
	/// Uses one of two paths. If the icon has an original URI, the packed resource is loaded
	/// directly, and a missing resource throws. Otherwise the ImageSource is rendered at its own
	/// size (16x16 and blank when null) at 96 DPI, encoded as PNG in memory and decoded into a GDI
	/// bitmap. Sizes are truncated, so a width of 16.7 becomes 16.
	/// </summary>
	private System.Drawing.Bitmap ToBitmap(PortableImageSource image)
	{
		string uri = image.OptionalOriginalUri;
		System.Drawing.Bitmap result;
		if (uri != null)
		{
			using (Stream stream = (System.Windows.Application.GetResourceStream(new Uri(uri, UriKind.Absolute)) ?? throw new Exception("Missing " + uri)).Stream)
				result = new System.Drawing.Bitmap(stream);
		}
		else
		{
			ImageSource source = image.Image;
			var target = new RenderTargetBitmap((int)(source != null ? source.Width : 16d), (int)(source != null ? source.Height : 16d), 96d, 96d, PixelFormats.Pbgra32);
			var visual = new DrawingVisual();
			if (source != null)
			{
				using (DrawingContext context = visual.RenderOpen())
					context.DrawImage(source, new System.Windows.Rect(0d, 0d, source.Width, source.Height));
			}
			target.Render(visual);
			var encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(target));
			using (var memoryStream = new MemoryStream())
			{
				encoder.Save(memoryStream);
				// Encoder.Save leaves the stream at its end; the Bitmap must read from the start.
				memoryStream.Seek(0L, SeekOrigin.Begin);
				result = new System.Drawing.Bitmap(memoryStream);
			}
		}
		return result;
	}

	/// <summary>
	/// Maps every ID in the range to one shared entry. For example, a first ID of 500 with a count
	/// of 3 fills 500, 501 and 502, and CommandTarget later subtracts FirstCommandId to index the
	/// dynamic command list. A null count from CommandRangeHelper becomes 0 and registers nothing.
	/// </summary>
	private void RegisterCommandRange<TCommand>(TCommand firstCommand)
	{
		uint count = (uint)CommandRangeHelper.GetItemCount(firstCommand).GetValueOrDefault();
		uint firstId = Convert.ToUInt32(firstCommand);
		var entry = new CommandEntry { FirstCommandId = firstId, Source = firstCommand };
		Dictionary<uint, object> table = _commandTables.GetOrInsertNew(typeof(TCommand).GUID);
		for (uint i = 0; i < count; i++)
			table[firstId + i] = entry;
	}

	/// <summary>
	/// Unknown IDs are ignored. A non-zero handle is what GetProperty reports as
	/// VSHPROPID_ItemDocCookie.
	/// </summary>
	public void SetItemHandle(uint itemId, int handle)
	{
		HierarchyItem item = TryGetByID(itemId, false);
		if (item != null)
			item.Handle = handle;
	}

	/// <summary>
	/// Returns the ID already given to the same path string. Otherwise it takes the next value from
	/// the shared counter and records both directions. No normalization is applied, unlike
	/// _pathToNode.
	/// </summary>
	public uint GetOrAddItemId(DocumentRef name)
	{
		if (_extendedItemMapByPath.TryGetValue(name.Path, out var existing))
			return existing;

		uint id = _itemIdCounter++;
		_extendedItemIdMap[id] = name;
		_extendedItemMapByPath[name.Path] = id;
		return id;
	}

	protected DocumentRef GetItemName(uint id) => _extendedItemIdMap.GetOrDefault(id);

	/// <summary>
	/// Reconciles open documents after tree changes. A document whose item ID is no longer
	/// registered moves to the first node at its normalized path, or to NilItemId when none exists.
	/// Documents holding extended IDs are also unregistered in _itemIdMap and go through the same
	/// lookup. A failure for one document is logged and the rest continue.
	/// </summary>
	void UpdateItemIDs()
	{
		foreach (var d in documentTracker.OpenDocuments)
		{
			if (_itemIdMap.ContainsKey(d.ItemId))
				continue;
			try
			{
				string path = PathUtil2.NormalizePath(d.FilePath);
				if (_pathToNode.TryGetValue(path, out var list) && list.Count > 0)
					documentTracker.MoveDocument(d, list.First().ItemId);
				else
					documentTracker.MoveDocument(d, NilItemId);
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "Failed to update ItemID for an open document");
			}
		}
	}

	/// <summary>
	/// Order matters. The wrapper is indexed by ID and path, Node.Tag is pointed back at the
	/// wrapper (event handlers and GetItemId rely on it), and then children are subscribed and
	/// registered depth-first. With the counter at 1, root children A (holding A1) and B get A=1,
	/// A1=2, B=3. A null item still passes through the UpdateScope, so the reconciliation runs on
	/// exit.
	/// </summary>
	void RegisterItem(HierarchyItem item)
	{
		using (new UpdateScope(this)) //Will spin the refresh up on exiting the current scope
		{
			if (item == null)
				return;
			_itemIdMap[item.ItemId] = item;
			string sp = item.Node.GetCanonicalName().Path;
			if (!string.IsNullOrEmpty(sp))
				_pathToNode.GetOrInsertNew(PathUtil2.NormalizePath(sp)).Add(item);
			item.Node.Tag = item;
			if (item.Node.Children2 != null)
			{
				item.Node.Children2.CollectionChanged += item.HandleCollectionChanged;
				foreach (var c in item.Node.Children2)
					RegisterItem(new HierarchyItem(this, c, _itemIdCounter++, item));
			}
			if (item.Node is BindableBase observableNode)
			{
				observableNode.PropertyChanged += OnObservablePropertyChanged;
				// A node that is already bold when registered is bolded in the tree window at
				// once, because its IsBold change notification has already passed.
				if (observableNode.IsBold)
					ExpandProjectNode(item.ItemId, observableNode.IsBold);
			}
		}
	}

	/// <summary>
	/// Ignores nodes that have no registered wrapper in Tag. IsBold toggles bolding. IconIndex and
	/// ShortName become shell property notifications (ShortName maps to the caption), and other
	/// property names are dropped.
	/// </summary>
	void OnObservablePropertyChanged(BindableBase source, string property)
	{
		if (!(((AnalysisResult)source).Tag is HierarchyItem node))
			return;

		if (property == "IsBold")
		{
			ExpandProjectNode(node.ItemId, source.IsBold);
			return;
		}

		Microsoft.VisualStudio.Shell.Interop.__VSHPROPID? propId = null;
		if (property == "IconIndex")
			propId = __VSHPROPID.VSHPROPID_IconIndex;
		else if (property == "ShortName")
			propId = __VSHPROPID.VSHPROPID_Caption;

		if (propId != null)
		{
			foreach (var sink in _eventSinks.Callbacks)
				sink.OnPropertyChanged(node.ItemId, (int) propId.Value, 0);
		}
	}

	/// <summary>
	/// Mirror of RegisterItem. The wrapper leaves the ID map, its parent ID is recorded for later
	/// Parent queries, and it leaves its path set, which is removed once empty. The children
	/// handler is detached and children are unregistered through their Tag back-references.
	/// </summary>
	void UnregisterNode(HierarchyItem item)
	{
		using (new UpdateScope(this)) //Will spin the refresh up on exiting the current scope
		{
			if (item == null)
				return;
			_itemIdMap.Remove(item.ItemId);
			_deletedNodeIdMap[item.ItemId] = new RemovedItemInfo(item);
			string sp = item.Node.GetCanonicalName().Path;
			if (!string.IsNullOrEmpty(sp))
			{
				var list = _pathToNode.GetOrDefault(sp);
				list?.Remove(item);
				if (list?.Count == 0)
					_pathToNode.Remove(sp);
			}
			if (item.Node.Children2 != null)
			{
				item.Node.Children2.CollectionChanged -= item.HandleCollectionChanged;
				foreach (var c in item.Node.Children2)
					UnregisterNode((HierarchyItem) c.Tag);
			}
		}
	}

	/// <summary>
	/// The whole old tree is unregistered, so every old ID ends up in _deletedNodeIdMap. SetNode
	/// discards the cached browse object only if the node really changed. Re-registration keeps
	/// RootItemId for the root but gives all descendants fresh IDs, so sinks are told to invalidate
	/// everything under the root.
	/// </summary>
	protected void ReplaceRootNode(AnalysisResult root)
	{
		UnregisterNode(_rootItem);
		_rootItem.SetNode(root);
		RegisterItem(_rootItem);

		foreach (var sink in _eventSinks.Callbacks)
			sink.OnInvalidateItems(RootItemId);
	}

	/// <summary>
	/// Builds the root's browse object on first use; the result is null if the root node provides
	/// no properties.
	/// </summary>
	protected ProjectConfigurationNode RootHierarchyItem
	{
		get
		{
			EnsureNodePropertiesExtracted(_rootItem);
			return _rootItem.Context;
		}
	}

	/// <summary>
	/// Only AnalysisResult elements are handled. A Move event lists the node as both old and new,
	/// so it is unregistered and re-registered under a new ID. A Reset event has neither list, so
	/// no IDs change here and OnNodesChanged invalidates the parent.
	/// </summary>
	private void ChildrenChangedAffected(HierarchyItem parent, NotifyCollectionChangedEventArgs e)
	{
		if (e.OldItems != null)
		{
			foreach (var n in e.OldItems.OfType<AnalysisResult>())
			{
				if (n.Tag is HierarchyItem node)
				{
					_itemIdMap.Remove(node.ItemId);
					UnregisterNode(node);
				}
			}
		}
		if (e.NewItems != null)
		{
			foreach (var n in e.NewItems.OfType<AnalysisResult>())
				RegisterItem(new HierarchyItem(this, n, _itemIdCounter++, parent));
		}
		OnNodesChanged(parent, e);
	}

	/// <summary>
	/// Sends OnItemDeleted for each removed node, using the ID its wrapper still holds in Tag. It
	/// returns false at the first node without a wrapper, and deletions already reported before
	/// that point stay reported.
	/// </summary>
	private bool TryShortNodeList(AnalysisResult[] nodes)
	{
		foreach (var n in nodes)
		{
			if (!(n.Tag is HierarchyItem node))
				return false;
			foreach (var sink in _eventSinks.Callbacks)
				sink.OnItemDeleted(node.ItemId);
		}
		return true;
	}

	/// <summary>
	/// Reports additions as OnItemAdded after the previous sibling, using NilItemId when the new
	/// node is first. It returns false when the parent has no child list, the index is out of
	/// range, or the wrapper does not match the child at that index, so the caller falls back to
	/// invalidation.
	/// </summary>
	private bool TryShortNodeListAdd(HierarchyItem parent, int startIdx, AnalysisResult[] nodes)
	{
		int currentIdx = startIdx;
		if (parent.Node.Children2 == null)
			return false;
		foreach (var n in nodes)
		{
			if (currentIdx >= parent.Node.Children2.Count)
				return false;
			if (!(n.Tag is HierarchyItem node) || node != parent.Node.Children2[currentIdx].Tag)
				return false;
			uint prevNodeId;
			if (currentIdx == 0)
				prevNodeId = NilItemId;
			else
			{
				if (!(parent.Node.Children2[currentIdx - 1].Tag is HierarchyItem prevNode))
					return false;
				prevNodeId = prevNode.ItemId;
			}
			foreach (var sink in _eventSinks.Callbacks)
				sink.OnItemAdded(parent.ItemId, prevNodeId, node.ItemId);
		}
		return true;
	}

	/// <summary>
	/// Precise notifications are tried first. Removals are used only when every old item is an
	/// AnalysisResult, and additions only when the event carries a starting index. Otherwise every
	/// sink invalidates the parent's subtree.
	/// </summary>
	private void OnNodesChanged(HierarchyItem parentNode, NotifyCollectionChangedEventArgs e)
	{
		if (e.OldItems != null)
		{
			AnalysisResult[] nodes = e.OldItems.OfType<AnalysisResult>().ToArray();
			if (nodes.Length == e.OldItems.Count && TryShortNodeList(nodes))
				return;
		}
		if (e.NewItems != null && e.NewStartingIndex != -1)
		{
			AnalysisResult[] nodes = e.NewItems.OfType<AnalysisResult>().ToArray();
			if (nodes.Length == e.NewItems.Count && TryShortNodeListAdd(parentNode, e.NewStartingIndex, nodes))
				return;
		}

		foreach (var sink in _eventSinks.Callbacks)
			sink.OnInvalidateItems(parentNode.ItemId);
	}

	private HierarchyItem TryGetByID(uint itemId, bool throwIfMissing = true)
	{
		_itemIdMap.TryGetValue(itemId, out var node);
		// Non-short-circuit & gives the same result here; a missing ID throws only when
		// throwIfMissing is set.
		if (node == null & throwIfMissing)
			throw new ArgumentException("Unknown hierarchy item ID: " + itemId);
		return node;
	}

	protected AnalysisResult GetNodeById(uint itemId, bool throwIfMissing = true) => TryGetByID(itemId, throwIfMissing)?.Node;

	/// <summary>
	/// The same integer is tested first against __VSHPROPID and then against __VSHPROPID2.
	/// </summary>
	public virtual int GetGuidProperty(uint itemid, int propid, out Guid guid)
	{
		try
		{
			switch ((__VSHPROPID)propid)
			{
				case __VSHPROPID.VSHPROPID_PreferredLanguageSID:
					guid = default(Guid);
					return ResultNotImplemented;

				case __VSHPROPID.VSHPROPID_CmdUIGuid:
					guid = projectGuid;
					return ResultSuccess;

				case __VSHPROPID.VSHPROPID_TypeGuid:
					if (itemid == RootItemId)
						guid = projectGuid;
					else
						guid = ConvertItemType(GetNodeById(itemid, true).GetItemType());
					// TypeGuid for a non-root item throws from GetNodeById or ConvertItemType when
					// the ID or type is unknown, and the catch below turns that into the
					// exception's HResult.
					return ResultSuccess;
			}

			switch ((__VSHPROPID2)propid)
			{
				// With no ProjectType this breaks out of the switch and ends in
				// UnimplementedException.
				case __VSHPROPID2.VSHPROPID_ProjectDesignerEditor:
					if (ProjectType != null)
					{
						guid = ProjectType.GUID;
						return ResultSuccess;
					}
					break;

				// The GUID is filled in even though E_NOTIMPL is returned.
				case __VSHPROPID2.VSHPROPID_AddItemTemplatesGuid:
					guid = typeof(VisualGDB.VSPackage.VisualGDBPackage).GUID;
					return ResultNotImplemented;
			}
			// Unhandled properties throw UnimplementedException, and its HResult becomes the
			// return value.
			throw new UnimplementedException();
		}
		catch (Exception ex)
		{
			guid = default(Guid);
			return ex.HResult;
		}
	}

	/// <summary>
	/// File and System items both report as physical files. Any other type throws, which
	/// GetGuidProperty turns into the exception's HResult.
	/// </summary>
	private Guid ConvertItemType(ItemType itemType)
	{
		switch (itemType)
		{
			case ItemType.File:
			case ItemType.System:
				return VSConstants.GUID_ItemType_PhysicalFile;
			case ItemType.Directory:
				return VSConstants.GUID_ItemType_PhysicalFolder;
			case ItemType.VirtualDirectory:
				return VSConstants.GUID_ItemType_VirtualFolder;
			case ItemType.SubProject:
				return VSConstants.GUID_ItemType_SubProject;
			case ItemType.SavedSearch:
				return SavedSearchItemTypeGuid;
			default:
				throw new InvalidOperationException("Unsupported item type: " + itemType.ToString());
		}
	}

	/// <summary>
	/// ProjectIDGuid is accepted without being stored. Every other property throws instead of
	/// returning an HRESULT.
	/// </summary>
	public int SetGuidProperty(uint itemid, int propid, ref Guid guid)
	{
		if (propid == (int)__VSHPROPID.VSHPROPID_ProjectIDGuid)
			return ResultSuccess;
		throw new UnimplementedException();
	}

	/// <summary>
	/// Default for VSHPROPID_StateIconIndex; subclasses override it to show status icons.
	/// </summary>
	protected virtual VsStateIcon GetStateIcon(AnalysisResult node) => VsStateIcon.STATEICON_NOSTATEICON;
	/// <summary>
	/// A non-null type enables the project designer and supplies its editor GUID.
	/// </summary>
	protected virtual Type ProjectType => null;

	/// <summary>
	/// Resolves the ID in order: live node, extended document ID, then removed-item record. An
	/// unknown ID gives DISP_E_MEMBERNOTFOUND. For live nodes the root answers its parent links and
	/// GetCustomProperty first, and then the common switches run. Any exception becomes E_FAIL.
	/// </summary>
	public int GetProperty(uint itemId, int getPropId, out object pvar)
	{
		try
		{
			HierarchyItem node = TryGetByID(itemId, false);
			if (node == null)
			{
				if (_extendedItemIdMap.TryGetValue(itemId, out var ep))
				{
					pvar = GetIntegratedExtendedNodeProperty(itemId, ep, (__VSHPROPID) getPropId);
					return pvar != null ? ResultSuccess : VSConstants.DISP_E_MEMBERNOTFOUND;
				}

				if (_deletedNodeIdMap.TryGetValue(itemId, out var dnip))
				{
					pvar = GetDeletedExtendedNodeProperty(itemId, dnip, (__VSHPROPID)getPropId);
					return pvar != null ? ResultSuccess : VSConstants.DISP_E_MEMBERNOTFOUND;
				}

				pvar = null;
				return VSConstants.DISP_E_MEMBERNOTFOUND;
			}

			AnalysisResult n = node.Node;
			var propId = (__VSHPROPID) getPropId;

			if (itemId == RootItemId)
			{
				if (propId == __VSHPROPID.VSHPROPID_ParentHierarchyItemid)
				{
					pvar = _parentNodeId;
					return ResultSuccess;
				}
				if (propId == __VSHPROPID.VSHPROPID_ParentHierarchy)
				{
					pvar = _parentHierarchy;
					return ResultSuccess;
				}
				pvar = GetCustomProperty(propId);
				if (pvar != null)
					return ResultSuccess;
			}

			switch (propId)
			{
				case __VSHPROPID.VSHPROPID_Name:
				case __VSHPROPID.VSHPROPID_Caption:
				case __VSHPROPID.VSHPROPID_SaveName:
					pvar = n.Label;
					return ResultSuccess;

				// Item IDs are returned as int through ConvertToPropertyValue, so large values
				// such as NilItemId wrap to negative numbers.
				case __VSHPROPID.VSHPROPID_FirstChild:
					if ((n.Children2?.Count ?? 0) == 0)
						pvar = ConvertToPropertyValue(NilItemId);
					else
						pvar = ConvertToPropertyValue((n.Children2[0].Tag as HierarchyItem).ItemId);
					return ResultSuccess;

				// Finds the node by IndexOf in its parent's children. The last child, or one not
				// found, reports NilItemId.
				case __VSHPROPID.VSHPROPID_NextSibling:
					if (node.Parent?.Node?.Children2 == null)
						pvar = ConvertToPropertyValue(NilItemId);
					else
					{
						int idx = node.Parent.Node.Children2.IndexOf(n);
						if (idx == -1 || idx >= node.Parent.Node.Children2.Count - 1)
							pvar = ConvertToPropertyValue(NilItemId);
						else
							pvar = ConvertToPropertyValue((node.Parent.Node.Children2[idx + 1].Tag as HierarchyItem).ItemId);
					}
					return ResultSuccess;

				case __VSHPROPID.VSHPROPID_Parent:
					// The root has no Parent, so it reports 0.
					pvar = ConvertToPropertyValue(node.Parent == null ? 0 : node.Parent.ItemId);
					return ResultSuccess;

				// True whenever the node has a child collection, even an empty one.
				case __VSHPROPID.VSHPROPID_Expandable:
					pvar = n.Children2 != null;
					return ResultSuccess;

				case __VSHPROPID.VSHPROPID_IconImgList:
					pvar = _iconList.Handle;
					return ResultSuccess;

				case __VSHPROPID.VSHPROPID_IconIndex:
					pvar = n.IconPair.Index;
					return ResultSuccess;

				case __VSHPROPID.VSHPROPID_OpenFolderIconIndex:
					pvar = n.IconPair.GetOpenIndex();
					return ResultSuccess;

				// Built lazily. A failure is logged and reported as E_FAIL, and so is a node that
				// provides no properties.
				case __VSHPROPID.VSHPROPID_BrowseObject:
					try
					{
						EnsureNodePropertiesExtracted(node);
						pvar = node.Context;
					}
					catch (Exception ex)
					{
						Diagnostics2.Log.Error(ex, "failed to create the browse object");
						pvar = null;
					}
					return pvar != null ? ResultSuccess : ResultFailure;

				case __VSHPROPID.VSHPROPID_Root:
					pvar = this;
					return ResultSuccess;

				case __VSHPROPID.VSHPROPID_ExpandByDefault:
					pvar = (n as BindableBase)?.IsExpandedByDefault() ?? false;
					return ResultSuccess;

				case __VSHPROPID.VSHPROPID_HandlesOwnReload:
					pvar = false;
					return ResultSuccess;

				case __VSHPROPID.VSHPROPID_StateIconIndex:
					pvar = GetStateIcon(n);
					return ResultSuccess;

				// Only reported after SetItemHandle stored a non-zero handle; zero falls through
				// to DISP_E_MEMBERNOTFOUND.
				case __VSHPROPID.VSHPROPID_ItemDocCookie:
					if (node.Handle != 0)
					{
						pvar = (IntPtr)node.Handle;
						return ResultSuccess;
					}
					break;

				// Only renamable EditableNode items expose an edit label, falling back to the
				// display label when GetEditLabel returns null.
				case __VSHPROPID.VSHPROPID_EditLabel:
					if (node.Node is EditableNode editable && editable.CanRename())
					{
						pvar = editable.GetEditLabel() ?? node.Node.Label;
						return ResultSuccess;
					}
					break;

				// Only File items are searchable.
				case __VSHPROPID.VSHPROPID_IsNonSearchable:
					pvar = node.Node.GetItemType() != ItemType.File;
					return ResultSuccess;

				// Automation is gated by a setting. When it is enabled, each query creates a new
				// adapter; when it is disabled, the query is logged and falls through to
				// DISP_E_MEMBERNOTFOUND.
				case __VSHPROPID.VSHPROPID_ExtObject:
					if (!AppHost.ActionRunner.Settings.Common.Other.EnableAutomationForAdvancedProjects)
						Diagnostics2.Log.Info("VS queried automation object for " + n.Label + ", but the automation interfaces are disabled via VisualGDB settings");
					else
					{
						pvar = new ProjectItemAdapter(this, node, GetService2<EnvDTE.DTE, EnvDTE.DTE>());
						return ResultSuccess;
					}
					break;
			}

			switch ((__VSHPROPID2) getPropId)
			{
				case __VSHPROPID2.VSHPROPID_SupportsProjectDesigner:
					pvar = ProjectType != null;
					return ResultSuccess;

				// An empty string means no configuration property pages.
				case __VSHPROPID2.VSHPROPID_CfgPropertyPagesCLSIDList:
					pvar = "";
					return ResultSuccess;
			}

			pvar = null;
			return VSConstants.DISP_E_MEMBERNOTFOUND;
		}
		catch
		{
			pvar = null;
			return ResultFailure;
		}
	}

	/// <summary>
	/// Reinterprets the bits as int, since the shell expects item IDs in VT_I4 variants.
	/// </summary>
	private static object ConvertToPropertyValue(uint val)
	{
		return (int)val;
	}

	/// <summary>
	/// A removed item answers only Parent, using the ID recorded when it was unregistered.
	/// </summary>
	private object GetDeletedExtendedNodeProperty(uint itemId, RemovedItemInfo dnip, __VSHPROPID getPropId)
	{
		if (getPropId == __VSHPROPID.VSHPROPID_Parent)
			return ConvertToPropertyValue(dnip.ParentId);
		return null;
	}

	/// <summary>
	/// Paths are shown with forward slashes: for example "C:\src\a.c" becomes "C:/src/a.c" before
	/// PathUtil2.Normalize. Only Caption honours the override in _caption.
	/// </summary>
	private object GetIntegratedExtendedNodeProperty(uint itemId, DocumentRef name, __VSHPROPID propId)
	{
		switch (propId)
		{
			case __VSHPROPID.VSHPROPID_Caption:
				if (_caption != null)
					return _caption;
				return PathUtil2.Normalize(name.Path?.Replace('\\', '/'));
			case __VSHPROPID.VSHPROPID_Name:
			case __VSHPROPID.VSHPROPID_SaveName:
				return PathUtil2.Normalize(name.Path?.Replace('\\', '/'));
		}
		return null;
	}

	/// <summary>
	/// IsLoaded is set before CreateProperties runs, so a throwing or null result is not retried
	/// until a rename or SetNode clears the flag.
	/// </summary>
	private void EnsureNodePropertiesExtracted(HierarchyItem node)
	{
		if (!node.IsLoaded)
		{
			node.IsLoaded = true;
			BrowseNode browseObject = node.Node.CreateProperties();
			if (browseObject != null)
				node.Context = new ProjectConfigurationNode(new HierarchyNode2 { Owner = this, Index = node.ItemId }, browseObject);
		}
	}
	#endregion

	#region Other interfaces
	private object[] QueryStandardCommands(Guid range, params uint[] ids)
	{
		if (range == typeof(VSConstants.VSStd97CmdID).GUID)
		{
			// The result lines up with ids. Std97 and Std2K ids go through CommandMap (unknown ones
			// give StandardCommand.None); other groups use the tables built in the constructor
			// (unknown ones give null entries).
			if (ids == null)
				return null;
			return ids.ArraySelect(id => (object) CommandMap.MapStd97((VSConstants.VSStd97CmdID) id));
		}
		if (range == typeof(VSConstants.VSStd2KCmdID).GUID)
		{
			if (ids == null)
				return null;
			return ids.ArraySelect(id => (object) CommandMap.MapStd2K((VSConstants.VSStd2KCmdID) id));
		}
		// Any other group uses the constructor's tables. An unknown group returns null, which
		// callers report as not supported.
		var commands = _commandTables.GetOrDefault(range);

		if (commands == null || ids == null)
			return null;
		return ids.ArraySelect(id => commands.GetOrDefault(id));
	}

	/// <summary>
	/// Chooses the context menu for the selection. A selection containing the root gets the project
	/// menu. Otherwise the distinct command groups of the nodes decide: all without a group gives
	/// the folder menu if any folder or virtual folder is selected, else the item menu. A single
	/// shared group is used as the menu ID, with the GUID taken from its enum type or the first
	/// extra command type. Mixed groups get the multi-item menu.
	/// </summary>
	private int ExecWithMenuIfAny(List<HierarchyItem> nodes, IntPtr pvaIn)
	{
		Guid menuId = VsMenus.guidSHLMainMenu;
		int menuIntId = 0;

		if ((nodes?.Count ?? 0) < 1)
			return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;

		if (nodes.Contains(_rootItem))
			menuIntId = ProjectNodeMenuId;
		else
		{
			var ranges = nodes.Select(n => (n.Node.Commands?.CommandGroupId) ?? 0)
				.Distinct().ToArray();

			if (ranges.Length == 1)
			{
				if (ranges[0] == null || ranges[0] is int n && n == 0)
				{
					if (nodes.FirstOrDefault(node => node.Node.GetItemType() == ItemType.VirtualDirectory || node.Node.GetItemType() == ItemType.Directory) != null)
						menuIntId = FolderNodeMenuId;
					else
						menuIntId = ItemNodeMenuId;
				}
				else
				{
					menuIntId = Convert.ToInt32(ranges[0]);
					if (ranges[0] is Enum)
						menuId = ranges[0].GetType().GUID;
					else
						menuId = _standardCommandDefinitionTypes.FirstOrDefault()?.GUID ?? default(Guid);
				}
			}
			else
				menuIntId = MultiItemMenuId;
		}
		// The VARIANT packs screen coordinates as x in the low 16 bits and y in the high 16 bits.
		// Both are read as signed shorts so negative coordinates survive: 0xFFF60064 gives x=100,
		// y=-10.
		var packedPosition = (uint) Marshal.GetObjectForNativeVariant(pvaIn);
		var xPos = (short)(packedPosition & 0x0000ffff);
		var yPos = (short)((packedPosition & 0xffff0000) / 0x10000);
		var pp = new POINTS { x = xPos, y = yPos };
		return ShowContextMenu(menuIntId, menuId, pp, new CommandTarget(nodes, this));
	}

	/// <summary>
	/// The menu commands are routed to commandTarget, which holds the items chosen when the menu
	/// was built.
	/// </summary>
	protected int ShowContextMenu(int menu, Guid menuId, POINTS p, IOleCommandTarget commandTarget)
	{
		var uiShell = serviceProvider.GetService(typeof(SVsUIShell)) as IVsUIShell;
		if (uiShell == null)
			return ResultFailure;
		var pp = new POINTS[1];
		pp[0].x = p.x;
		pp[0].y = p.y;
		return uiShell.ShowContextMenu(0, ref menuId, menu, pp, commandTarget);
	}

	/// <summary>
	/// Only the root accepts its parent links. EditLabel renames any EditableNode, and Caption sets
	/// the shared extended-item caption. Anything else throws UnimplementedException.
	/// </summary>
	public int SetProperty(uint itemid, int propid, object var)
	{
		var propId = (__VSHPROPID)propid;
		if (itemid == RootItemId)
		{
			if (propId == __VSHPROPID.VSHPROPID_ParentHierarchyItemid)
			{
				_parentNodeId = Convert.ToInt32(var);
				return ResultSuccess;
			}
			if (propId == __VSHPROPID.VSHPROPID_ParentHierarchy)
			{
				_parentHierarchy = (IVsHierarchy) var;
				return ResultSuccess;
			}
		}

		switch (propId)
		{
			case __VSHPROPID.VSHPROPID_EditLabel:
				HierarchyItem node = TryGetByID(itemid, true);
				if (!(node.Node is EditableNode editable))
					throw new UnimplementedException();
				if (editable.CanRename())
				{
					// The old path is captured before Rename so open documents can be moved to the
					// new path. Items without a path skip that step.
					string oldPath = node.Node.GetCanonicalName().Path;
					editable.Rename(var.ToString());
					if (oldPath != null)
					{
						string newPath = node.Node.GetCanonicalName().Path;
						documentTracker.RenameDocument(oldPath, newPath, node.ItemId);
					}
					// Clearing IsLoaded and announcing a BrowseObject change makes the shell fetch
					// a rebuilt browse object carrying the new name.
					node.IsLoaded = false;
					foreach (var sink in _eventSinks.Callbacks)
						sink.OnPropertyChanged(node.ItemId, (int)__VSHPROPID.VSHPROPID_BrowseObject, 0);
				}
				return ResultSuccess;

			case __VSHPROPID.VSHPROPID_Caption:
				_caption = var as string;
				return ResultSuccess;
		}
		throw new UnimplementedException();
	}

	/// <summary>
	/// Sinks re-query VSHPROPID_StateIconIndex, which GetProperty answers through GetStateIcon.
	/// </summary>
	protected void RaiseIconChanged(uint itemId, VsStateIcon icon, uint flags)
	{
		foreach (var sink in _eventSinks.Callbacks)
			sink.OnPropertyChanged(itemId, (int)__VSHPROPID.VSHPROPID_StateIconIndex, 0);
	}

	/// <summary>
	/// No item hosts a nested hierarchy.
	/// </summary>
	public int GetNestedHierarchy(uint itemid, ref Guid iidHierarchyNested, out IntPtr ppHierarchyNested, out uint pitemidNested)
	{
		ppHierarchyNested = IntPtr.Zero;
		pitemidNested = 0;
		return ResultFailure;
	}

	/// <summary>
	/// A live node answers with its canonical path, failing when the path is invalid. Any other ID
	/// falls back to the extended-item path and fails when that path is null.
	/// </summary>
	public int GetCanonicalName(uint itemid, out string canonicalName)
	{
		AnalysisResult n = GetNodeById(itemid, false);
		if (n == null)
		{
			canonicalName = GetItemName(itemid).Path;
			return canonicalName != null ? ResultSuccess : ResultFailure;
		}

		var path = n.GetCanonicalName();

		if (!path.IsValid())
		{
			canonicalName = null;
			return ResultFailure;
		}
		canonicalName = path.Path;
		return ResultSuccess;
	}

	/// <summary>
	/// A path with no registered node does nothing. The Rename command is posted rather than
	/// executed, so in-place editing starts after the item has been selected.
	/// </summary>
	protected void ExpandAndActivate(DocumentRef item, bool rename)
	{
		if (_pathToNode.TryGetValue(PathUtil2.NormalizePath(item.Path), out var nodes) && nodes.Count > 0)
		{
			var projWindow = VsShellUtilities.GetUIHierarchyWindow(package, VSConstants.StandardToolWindows.SolutionExplorer);	//HierarchyWindow
			if (projWindow != null)
			{
				ErrorHandler.ThrowOnFailure(projWindow.ExpandItem(this, nodes.First().ItemId, EXPANDFLAGS.EXPF_SelectItem));
				var uiShell = GetService2<SVsUIShell, IVsUIShell>();
				if (rename)
				{
					object unused = null;
					Guid cmdGroup = typeof(VSConstants.VSStd97CmdID).GUID;
					ErrorHandler.ThrowOnFailure(uiShell.PostExecCommand(ref cmdGroup, (uint)VSConstants.VSStd97CmdID.Rename, 0, ref unused));
				}
			}
		}
	}

	protected static void NormalizeUncPath(ref string path)
	{
		if (path == null)
			return;
		if (path.StartsWith("\\\\vgdb-") && path.Contains(":\\"))
		{
			path = path.Substring(2).Replace('\\', '/');
			int idx = path.IndexOf(':');
			if (idx < path.Length - 2 && path[idx + 2] != '/')
				path = path.Insert(idx + 1, "/");
		}
	}

	/// <summary>
	/// Converted paths contain "://" and are looked up verbatim; other paths are made absolute with
	/// Path.GetFullPath against the current directory. Tree nodes are checked before extended
	/// items, and 0 is returned when neither map has the path.
	/// </summary>
	protected uint GetItemIdByPath(string path)
	{
		NormalizeUncPath(ref path);
		string fullPath;
		if (path.Contains("://"))
			fullPath = path;
		else
			fullPath = Path.GetFullPath(path);

		if (_pathToNode.TryGetValue(fullPath, out var nodes) && nodes.Count > 0)
			return nodes.First().ItemId;
		if (_extendedItemMapByPath.TryGetValue(fullPath, out var id))
			return id;
		return 0;
	}

	/// <summary>
	/// The Unused* methods fill interface slots and throw UnimplementedException when called.
	/// </summary>
	public int Unused0()
	{
		throw new UnimplementedException();
	}

	/// <summary>
	/// Registered sinks receive every added, deleted, property-changed and invalidate notification
	/// raised by this class.
	/// </summary>
	public int AdviseHierarchyEvents(IVsHierarchyEvents eventSink, out uint cookie)
	{
		return _eventSinks.Advise(eventSink, out cookie);
	}

	public int UnadviseHierarchyEvents(uint cookie)
	{
		return _eventSinks.Unadvise(cookie);
	}

	public int Unused1()
	{
		throw new UnimplementedException();
	}

	public int Unused2()
	{
		throw new UnimplementedException();
	}

	public int Unused3()
	{
		throw new UnimplementedException();
	}

	public int Unused4()
	{
		throw new UnimplementedException();
	}

	/// <summary>
	/// Copy, Cut and Paste are decided by the shell's current selection, whichever item is queried.
	/// Other commands use the node's handler: false hides the command and true enables it, while
	/// null leaves the flags untouched and does not count as handled. S_OK is returned if at least
	/// one command was handled.
	/// </summary>
	public int QueryStatusCommand(uint itemid, ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
	{
		AnalysisResult node = GetNodeById(itemid, false);
		if (node != null)
		{
			bool supported = false;
			var commands = QueryStandardCommands(pguidCmdGroup, prgCmds?.ArraySelect(c => c.cmdID));
			if (commands != null)
			{
				for (int cmd = 0; cmd < (int) cCmds; cmd++)
				{
					var defObject = commands.TryGet(cmd);
					bool handleSupported = false;

					if (defObject is StandardCommand standardCommand)
					{
						switch (standardCommand)
						{
							case StandardCommand.Copy:
							case StandardCommand.Cut:
								if (CanNodesBeCutOrCopied(GetSelectedNodes()))
								{
									prgCmds[cmd].cmdf = (uint) (OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
									handleSupported = true;
								}
								break;
							case StandardCommand.Paste:
								if (CanNodesBePasted(GetSelectedNodes()))
								{
									prgCmds[cmd].cmdf = (uint) (OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
									handleSupported = true;
								}
								break;
						}
					}

					if (handleSupported)
					{
						supported = true;
					}
					else if (defObject != null)
					{
						bool? state = node.Commands?.QueryCommandState(defObject);
						if (state.HasValue)
						{
							if (!state.Value)
								prgCmds[cmd].cmdf = (uint) OLECMDF.OLECMDF_INVISIBLE;
							else
								prgCmds[cmd].cmdf = (uint) (OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
							supported = true;
						}
					}
				}
			}
			if (supported)
				return ResultSuccess;
		}
		return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
	}

	/// <summary>
	/// Any failure is swallowed, so bolding is best effort.
	/// </summary>
	protected void ExpandProjectNode(uint itemId, bool bold)
	{
		try
		{
			IVsUIHierarchyWindow hierWin = VsShellUtilities.GetUIHierarchyWindow(package, VSConstants.StandardToolWindows.SolutionExplorer); //HierarchyWindow
			if (bold)
				hierWin.ExpandItem(this, itemId, EXPANDFLAGS.EXPF_BoldItem);
			else
				hierWin.ExpandItem(this, itemId, EXPANDFLAGS.EXPF_UnBoldItem);
		}
		catch { }
	}

	/// <summary>
	/// Reads the shell selection and releases the COM pointers it receives. A single selected item
	/// is looked up with the throwing lookup. For a multi-selection spanning hierarchies, only
	/// items whose own hierarchy is a ProjectHierarchy are kept. For a single hierarchy, per-item
	/// pointers are omitted and the selection hierarchy is used. Items are looked up in the
	/// instance that owns them, and nothing selected gives an empty list.
	/// </summary>
	List<HierarchyItem> GetSelectedNodes()
	{
		var result = new List<HierarchyItem>();
		var monitorSelection = serviceProvider.GetService(typeof(IVsMonitorSelection)) as IVsMonitorSelection;

		ErrorHandler.ThrowOnFailure(monitorSelection.GetCurrentSelection(out IntPtr ppHier, out uint pitemid, out IVsMultiItemSelect ppMIS, out IntPtr ppSC));
		if (ppSC != IntPtr.Zero)
			Marshal.Release(ppSC);
		if (pitemid != NilItemId && ppHier != IntPtr.Zero)
		{
			IVsHierarchy hierarchy = Marshal.GetObjectForIUnknown(ppHier) as IVsHierarchy;
			Marshal.Release(ppHier);
			if (pitemid != VSConstants.VSITEMID_SELECTION)
			{
				if (hierarchy is ProjectHierarchy hier)
					result.Add(hier.TryGetByID(pitemid));
			}
			else if (ppMIS != null)
			{
				ErrorHandler.ThrowOnFailure(ppMIS.GetSelectionInfo(out var selCount, out var singleHierarchy));

				bool singleHier = singleHierarchy != 0;

				if (!singleHier || singleHier && hierarchy is ProjectHierarchy)
				{
					VSITEMSELECTION[] selection = new VSITEMSELECTION[selCount];
					uint singHier = singleHier ? (uint)__VSGSIFLAGS.GSI_fOmitHierPtrs : 0u;
					ErrorHandler.ThrowOnFailure(ppMIS.GetSelectedItems(singHier, selCount, selection));
					foreach (var sel in selection)
					{
						if (!singleHier && !(sel.pHier is ProjectHierarchy))
							continue;
						if (((sel.pHier ?? hierarchy) as ProjectHierarchy)?.TryGetByID(sel.itemid, false) is HierarchyItem dpn)
							result.Add(dpn);
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Right-click shows a context menu for the current selection. Double-click and Enter open the
	/// clicked file. Standard cut, copy and paste act on the selection. Only the right-click case
	/// returns a result of its own; every other path ends with OLECMDERR_E_NOTSUPPORTED.
	/// </summary>
	public int ExecCommand(uint itemId, ref Guid pguidCmdGroup, uint cmdId, uint flags, IntPtr pvaIn, IntPtr pvaOut)
	{
		HierarchyItem node = TryGetByID(itemId, false);
		if (pguidCmdGroup == VsMenus.guidVsUIHierarchyWindowCmds)
		{
			switch ((VSConstants.VsUIHierarchyWindowCmdIds) cmdId)
			{
				case VSConstants.VsUIHierarchyWindowCmdIds.UIHWCMDID_RightClick:
					return ExecWithMenuIfAny(GetSelectedNodes(), pvaIn);

				case VSConstants.VsUIHierarchyWindowCmdIds.UIHWCMDID_DoubleClick:
				case VSConstants.VsUIHierarchyWindowCmdIds.UIHWCMDID_EnterKey:
					// The root and nodes that handle activation themselves are skipped. Files open
					// only when they exist on disk, and virtual items only when RemoteFileAccessManager is
					// set.
					if (node != null && (node.Node as BindableBase)?.HandlesActivation() != true)
					{
						DocumentRef name = node.Node?.GetCanonicalName() ?? default(DocumentRef);
						if (itemId != RootItemId)
						{
							// Both branches open the document the same way and differ only in
							// their preconditions.
							if (name.Kind == DocumentKind.Local && name.IsValid() && File.Exists(node.Node.GetCanonicalName().Path))
								documentTracker.OpenDocument(new HierarchyNode2(this, node.ItemId), node.Node.GetCanonicalName(), ItemOpener.WindowShowMode.Activate, true, default(Guid), null);
							else if (name.Kind == DocumentKind.Virtual && RemoteFileAccessManager != null)
								documentTracker.OpenDocument(new HierarchyNode2(this, node.ItemId), node.Node.GetCanonicalName(), ItemOpener.WindowShowMode.Activate, true, default(Guid), null);
						}
					}
					break;
			}
		}

		if (pguidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
		{
			if (cmdId == (uint)VSConstants.VSStd97CmdID.Cut)
				StandardCopyOrCut(GetSelectedNodes(), true);
			else if (cmdId == (uint)VSConstants.VSStd97CmdID.Copy)
				StandardCopyOrCut(GetSelectedNodes(), false);
			else if (cmdId == (uint)VSConstants.VSStd97CmdID.Paste)
				StandardPaste(GetSelectedNodes());
		}

		return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
	}

	/// <summary>
	/// Asks the document data through IVsPersistDocData first and IPersistFileFormat second. If
	/// neither is supported, it reports not dirty with E_FAIL.
	/// </summary>
	public int IsItemDirty(uint itemid, IntPtr punkDocData, out int pfDirty)
	{
		var obj = Marshal.GetObjectForIUnknown(punkDocData);

		var pdd = obj as IVsPersistDocData;
		if (pdd != null)
			return pdd.IsDocDataDirty(out pfDirty);

		var pf = obj as IPersistFileFormat;
		if (pf != null)
			return pf.IsDirty(out pfDirty);

		pfDirty = 0;
		return ResultFailure;
	}

	/// <summary>
	/// Save Copy As goes through the shell's SaveDocDataToFile and needs IPersistFileFormat. Other
	/// save modes call the document's own SaveDocData. Either failure throws through
	/// ThrowOnFailure. The item's path is then found from the tree, the extended map or a default,
	/// and OnPathChanged receives silentSaveAsName as the changed path.
	/// </summary>
	public int SaveItem(VSSAVEFLAGS saveFlag, string silentSaveAsName, uint itemid, IntPtr punkDocData, out int pfCanceled)
	{
		pfCanceled = 0;
		var uishell = new ServiceProvider(siteProvider).GetService(typeof(SVsUIShell)) as IVsUIShell;

		string newPath;

		if (VSSAVEFLAGS.VSSAVE_SaveCopyAs == saveFlag)
		{
			IPersistFileFormat doc = Marshal.GetObjectForIUnknown(punkDocData) as IPersistFileFormat;
			if (doc == null)
				return ResultFailure;
			ErrorHandler.ThrowOnFailure(uishell.SaveDocDataToFile(saveFlag, doc, silentSaveAsName, out newPath, out pfCanceled));
		}
		else
		{
			IVsPersistDocData doc = Marshal.GetObjectForIUnknown(punkDocData) as IVsPersistDocData;
			if (doc == null)
				return ResultFailure;
			ErrorHandler.ThrowOnFailure(doc.SaveDocData(saveFlag, out newPath, out pfCanceled));
		}

		HierarchyItem fileNode = TryGetByID(itemid, false);
		DocumentRef path;
		if (fileNode != null)
			path = fileNode.Node.GetCanonicalName();
		else if (!_extendedItemIdMap.TryGetValue(itemid, out path))
			path = default(DocumentRef);

		OnPathChanged(itemid, fileNode?.Node, path, silentSaveAsName);
		return ResultSuccess;
	}

	/// <summary>
	/// The default implementation only forwards the new name to EditableNode.OnSavedAs. Overrides
	/// also get the item ID and the resolved path.
	/// </summary>
	protected virtual void OnPathChanged(uint previousId, AnalysisResult node, DocumentRef path, string changedCanonicalPath)
	{
		(node as EditableNode)?.OnSavedAs(changedCanonicalPath);
	}

	public int IsItemReloadable(uint itemId, out int pfReloadable)
	{
		throw new UnimplementedException();
	}

	public int ReloadItem(uint itemId, uint reloadFlags)
	{
		throw new UnimplementedException();
	}

	protected bool FileChangesIgnored
	{
		get => _fileChangesIgnored;
		private set => _fileChangesIgnored = value;
	}

	/// <summary>
	/// Only the root toggles FileChangesIgnored, which covers the whole project. Other items get
	/// E_NOTIMPL.
	/// </summary>
	public int IgnoreItemFileChanges(uint itemId, int ignoreFlag)
	{
		if (itemId == RootItemId)
		{
			FileChangesIgnored = ignoreFlag != 0;
			return ResultSuccess;
		}
		return ResultNotImplemented;
	}

	public string GetCurrentProjectName()
	{
		ErrorHandler.ThrowOnFailure(((IVsSolution) serviceProvider.GetService(typeof(SVsSolution))).GetUniqueNameOfProject(this, out string name));
		return name;
	}

	/// <summary>
	/// Only the storage-delete and remove-from-project bits are translated; any other bit is
	/// dropped.
	/// </summary>
	private DeleteFlags ConvertDeleteOptions(uint deleteOptions)
	{
		var ops = DeleteFlags.None;
		if ((deleteOptions & (uint)__VSDELETEITEMOPERATION.DELITEMOP_DeleteFromStorage) != 0)
			ops |= DeleteFlags.DeleteFromStorage;
		if ((deleteOptions & (uint)__VSDELETEITEMOPERATION.DELITEMOP_RemoveFromProject) != 0)
			ops |= DeleteFlags.RemoveFromProject;
		return ops;
	}

	/// <summary>
	/// Deletion is allowed when the requested operations and the node's supported flags share at
	/// least one bit. For example, a request for Remove|Delete on a node supporting only Remove is
	/// allowed. Non-editable nodes have mask 0 and cannot be deleted. An unknown ID throws
	/// ArgumentException.
	/// </summary>
	public int QueryDeleteItem(uint dwDelItemOp, uint itemId, out int pfCanDelete)
	{
		AnalysisResult node = GetNodeById(itemId, true);
		pfCanDelete = 0;
		var ops = ConvertDeleteOptions(dwDelItemOp);
		int supportedMask = (int?)(node as EditableNode)?.GetSupportedDeleteFlags() ?? 0;
		if ((supportedMask & (int) ops) != 0)
			pfCanDelete = 1;
		return ResultSuccess;
	}

	/// <summary>
	/// Uses the same test as QueryDeleteItem. The open document is closed before the node deletes
	/// itself, and the node is told whether storage deletion was requested. An unsupported request
	/// still returns S_OK. Cancellation becomes E_ABORT, and other exceptions propagate.
	/// </summary>
	public int DeleteItem(uint dwDelItemOp, uint itemId)
	{
		try
		{
			AnalysisResult n = GetNodeById(itemId, true);
			int supportedMask = (int?)(n as EditableNode)?.GetSupportedDeleteFlags() ?? 0;
			DeleteFlags ops = ConvertDeleteOptions(dwDelItemOp);
			if ((supportedMask & (int)ops) != 0)
			{
				documentTracker.CloseDocumentElement(n.GetCanonicalName().Path, this, GetService2<SVsSolution, IVsSolution>());
				(n as EditableNode)?.Delete((dwDelItemOp & (uint)__VSDELETEITEMOPERATION.DELITEMOP_DeleteFromStorage) != 0);
			}

			return ResultSuccess;
		}
		catch (OperationCanceledException)
		{
			return VSConstants.E_ABORT;
		}
	}

	/// <summary>
	/// The node must be registered; otherwise Tag holds no wrapper and reading ItemId throws.
	/// </summary>
	public uint GetItemId(AnalysisResult node)
	{
		return ((HierarchyItem) node.Tag).ItemId;
	}
	#endregion

	#region Copy, cut and paste
	/// <summary>
	/// Created and advised on first use, so OnPaste and OnClear only arrive after a clipboard
	/// operation has started.
	/// </summary>
	private IVsUIHierWinClipboardHelper GetClipboardHelper()
	{
		if (_clipboardHelper == null)
		{
			_clipboardHelper = GetService2<SVsUIHierWinClipboardHelper, IVsUIHierWinClipboardHelper>();
			_clipboardHelper.AdviseClipboardHelperEvents(this, out _clipboardHelperEventsHandle);
		}
		return _clipboardHelper;
	}

	/// <summary>
	/// The clipboard data comes from PrepareNodeDragAndDropObject, which reads the shell's current
	/// selection; nodeObjects only decides which items get the cut highlight. The first highlight
	/// replaces any existing one and later ones are added. Each highlighted ID is remembered for
	/// ClearCutHighlight.
	/// </summary>
	private void StandardCopyOrCut(IEnumerable<HierarchyItem> nodeObjects, bool cut)
	{
		DataObject dataObject = PrepareNodeDragAndDropObject(out _);
		ErrorHandler.ThrowOnFailure(NativeMemory.OleSetClipboard(dataObject));
		if (cut)
		{
			GetClipboardHelper().Cut(dataObject);
			var projWindow = VsShellUtilities.GetUIHierarchyWindow(package, VSConstants.StandardToolWindows.SolutionExplorer);	//HierarchyWindow
			if (projWindow != null)
			{
				bool first = true;
				foreach (var node in nodeObjects)
				{
					ErrorHandler.ThrowOnFailure(projWindow.ExpandItem(this, node.ItemId, first ? EXPANDFLAGS.EXPF_CutHighlightItem : EXPANDFLAGS.EXPF_AddCutHighlightItem));
					_cutHighlightedItems.Add(node.ItemId);
					first = false;
				}
			}
		}
		else
			GetClipboardHelper().Copy(dataObject);
	}

	/// <summary>
	/// The first selected ISymbolMapper is the paste target. Nothing happens if there is none, if
	/// the clipboard is empty, or if the target accepts no operation. Otherwise the helper is told
	/// about the paste, and the resolved candidates are handed to the target together with the
	/// operations it accepted.
	/// </summary>
	private void StandardPaste(IEnumerable<HierarchyItem> nodeObjects)
	{
		HierarchyItem target = nodeObjects.FirstOrDefault(n => n.Node is ISymbolMapper);
		if (target == null)
			return;

		IDataObject dataObject;

		NativeMemory.OleGetClipboard(out dataObject);
		if (dataObject == null)
			return;

		var dropData = ProjectReferenceResolver.Create(dataObject, GetService2<SVsSolution, IVsSolution>());
		ModifierKeys2 operations = GetDragAndDropTargetOperationMask(dropData, target.ItemId);
		if (operations == 0)
			return;

		GetClipboardHelper().Paste(dataObject, (uint) operations);
		if (dropData.References != null)
		{
			EnsureDropSourcesResolved(dropData);
			((ISymbolMapper) target.Node).MapSymbols(dropData.Candidates.OfType<DragItem>(), operations);
		}
	}

	#region IVsUIHierWinClipboardHelperEvents Members
	/// <summary>
	/// Both clipboard events remove the cut highlight. Errors are swallowed so the callback always
	/// reports success.
	/// </summary>
	public int OnPaste(int fDataWasCut, uint dwEffects)
	{
		try
		{
			ClearCutHighlight();
		}
		catch { }
		return ResultSuccess;
	}

	public int OnClear(int fDataWasCut)
	{
		try
		{
			ClearCutHighlight();
		}
		catch { }
		return ResultSuccess;
	}
	#endregion

	/// <summary>
	/// Un-highlights every remembered ID in the tree window and does nothing if none were recorded.
	/// </summary>
	private void ClearCutHighlight()
	{
		if (_cutHighlightedItems.Count == 0)
			return;
		var mgr = VsShellUtilities.GetUIHierarchyWindow(package, VSConstants.StandardToolWindows.SolutionExplorer); //HierarchyWindow
		if (mgr != null)
		{
			foreach (var id in _cutHighlightedItems)
				ErrorHandler.ThrowOnFailure(mgr.ExpandItem(this, id, EXPANDFLAGS.EXPF_UnCutHighlightItem));
		}
	}

	/// <summary>
	/// True when any selected item can receive symbols.
	/// </summary>
	private bool CanNodesBePasted(IEnumerable<HierarchyItem> nodes)
	{
		return nodes.FirstOrDefault(n => n.Node is ISymbolMapper) != null;
	}

	private bool CanNodesBeCutOrCopied(IEnumerable<HierarchyItem> nodes)
	{
		var sources = new List<DragItem>();
		foreach (var node in nodes)
		{
			if (node.Node is DragItem source)
			{
				// Each source's allowed effects are computed against the sources already accepted.
				// One item with no allowed effect disables cut and copy for the whole selection.
				// Nodes that are not DragItem are ignored, but at least one source is required.
				if (source.GetAllowedEffects(sources) == 0)
					return false;
				sources.Add(source);
			}
		}
		return sources.Count > 0;
	}
	#endregion

	#region IVsHierarchyDropDataSource interface definition
	/// <summary>
	/// Walks the shell selection. Each DragItem's allowed effects are computed against the sources
	/// already accepted. A zero result stops the walk and makes the result null, and an empty
	/// project reference throws OperationCanceledException. References are joined with NUL
	/// terminators ("r1\0r2\0"), and the data object also carries the root's path. The returned
	/// effects are those of the last accepted item.
	/// </summary>
	private DataObject PrepareNodeDragAndDropObject(out ModifierKeys2 effects)
	{
		var solution = GetService2<SVsSolution, IVsSolution>();
		if (solution == null)
			throw new Exception("Failed to locate the solution object");

		var projectReferences = new StringBuilder();
		effects = ModifierKeys2.None;
		var sources = new List<DragItem>();
		foreach (var node in GetSelectedNodes())
		{
			if (node.Node is DragItem source)
			{
				effects = source.GetAllowedEffects(sources);
				if (effects == 0)
					break;
				sources.Add(source);
				ErrorHandler.ThrowOnFailure(solution.GetProjrefOfItem(this, node.ItemId, out string projectReference));
				if (string.IsNullOrEmpty(projectReference))
					throw new OperationCanceledException();
				projectReferences.Append(projectReference);
				projectReferences.Append('\0');
			}
		}

		if (effects == 0 || projectReferences.Length == 0)
			return null;

		var dataObject = new DataObject();
		dataObject.AddStringFormat(NativeMemory.ProjectItemsFormat, projectReferences, true);
		dataObject.AddStringFormat(NativeMemory.ProjectPathFormat, new StringBuilder(RootNode.GetCanonicalName().Path), true);
		return dataObject;
	}

	/// <summary>
	/// Returns a null data object when nothing in the selection can be dragged. No custom drop
	/// source is supplied.
	/// </summary>
	public int GetDropInfo(out uint pdwOKEffects, out IDataObject ppDataObject, out IDropSource ppDropSource)
	{
		ppDropSource = null;
		ppDataObject = PrepareNodeDragAndDropObject(out var effects);
		pdwOKEffects = (uint) effects;
		return ResultSuccess;
	}

	/// <summary>
	/// Nothing is done after a drop from this hierarchy finishes.
	/// </summary>
	public int OnDropNotify(int fDropped, uint dwEffects)
	{
		return ResultSuccess;
	}
	#endregion

	#region IVsHierarchyDropDataTarget interface definition
	private void EnsureDropSourcesResolved(ProjectReferenceResolver data)
	{
		if (data.Candidates == null)
		{
			// Candidates are resolved once per drop. References from other hierarchies, unknown ids
			// and nodes that are not DragItem are left out, so Candidates can be shorter than
			// References.
			data.Candidates = data.References
				.Where(e => e.Hierarchy is ProjectHierarchy)
				.Select(e => ((ProjectHierarchy) e.Hierarchy).TryGetByID(e.ItemId, false))
				.Select(n => n?.Node as DragItem)
				.Where(s => s != null)
				.ToArray();
		}
	}

	/// <summary>
	/// Only ISymbolMapper targets accept drops, and only when the data carried project references.
	/// SelectSymbols picks the effect from the resolved candidates.
	/// </summary>
	private ModifierKeys2 GetDragAndDropTargetOperationMask(ProjectReferenceResolver data, uint itemid)
	{
		if (data.References != null)
		{
			if (GetNodeById(itemid, false) is ISymbolMapper target)
			{
				EnsureDropSourcesResolved(data);
				return target.SelectSymbols(data.Candidates.OfType<DragItem>());
			}
		}
		return ModifierKeys2.None;
	}

	/// <summary>
	/// The parsed data is kept only when the entry point accepts some effect, and DragOver then
	/// re-evaluates it for each item under the cursor.
	/// </summary>
	public int DragEnter(IDataObject pDataObject, uint grfKeyState, uint itemid, ref uint pdwEffect)
	{
		var ourDataObject = ProjectReferenceResolver.Create(pDataObject, GetService2<SVsSolution, IVsSolution>());
		var effects = GetDragAndDropTargetOperationMask(ourDataObject, itemid);
		if (effects != 0)
			_activeDragOperation = ourDataObject;
		pdwEffect = (uint)effects;
		return ResultSuccess;
	}

	/// <summary>
	/// Reports no effect unless a DragEnter captured data.
	/// </summary>
	public int DragOver(uint grfKeyState, uint itemid, ref uint pdwEffect)
	{
		pdwEffect = 0;
		if (_activeDragOperation != null)
			pdwEffect = (uint)GetDragAndDropTargetOperationMask(_activeDragOperation, itemid);
		return ResultSuccess;
	}

	public int DragLeave()
	{
		_activeDragOperation = null;
		return ResultSuccess;
	}

	public int Drop(IDataObject pDataObject, uint grfKeyState, uint itemid, ref uint pdwEffect)
	{
		try
		{
			_activeDragOperation = null;
			// The data is read again from pDataObject, and the effect the shell chose is passed on
			// unchanged. Anything other than an accepted drop onto an ISymbolMapper returns E_FAIL.
			var ourDataObject = ProjectReferenceResolver.Create(pDataObject, GetService2<SVsSolution, IVsSolution>());
			if (ourDataObject.References != null)
			{
				if (GetNodeById(itemid, false) is ISymbolMapper target)
				{
					EnsureDropSourcesResolved(ourDataObject);
					target.MapSymbols(ourDataObject.Candidates.OfType<DragItem>(), (ModifierKeys2) pdwEffect);
					return ResultSuccess;
				}
			}
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to drop the items");
		}

		return ResultFailure;
	}
	#endregion

	/// <summary>
	/// The editor is opened with the parent hierarchy and parent item ID as its owner, and the file
	/// name as its caption. Nothing opens when either service is missing, and frame stays null.
	/// </summary>
	protected void OpenDocumentEditor(string path, uint flags, ref Guid editorType, string physicalView, ref Guid logicalView, IntPtr docDataExisting, out IVsWindowFrame frame)
	{
		frame = null;
		var openDocument = GetService2<SVsUIShellOpenDocument, IVsUIShellOpenDocument>();
		var oleServiceProvider = GetService2<IOleServiceProvider, IOleServiceProvider>();
		if (oleServiceProvider != null && openDocument != null)
		{
			string caption = Path.GetFileName(path);
			ErrorHandler.ThrowOnFailure(openDocument.OpenSpecificEditor(flags, path, ref editorType, physicalView, ref logicalView, caption, (IVsUIHierarchy)_parentHierarchy, (uint)_parentNodeId, docDataExisting, oleServiceProvider, out frame));
		}
	}

	/// <summary>
	/// Pairs a node with its fixed item ID and parent. It caches the node's browse object in
	/// Context, with IsLoaded as the build-once flag, and holds the document cookie in Handle. Only
	/// the node can change, through SetNode.
	/// </summary>
	private class HierarchyItem
	{
		public readonly ProjectHierarchy Hierarchy;
		private AnalysisResult _node;
		public readonly uint ItemId;
		public readonly HierarchyItem Parent;
		public ProjectConfigurationNode Context;
		public bool IsLoaded;
		public int Handle;

		public HierarchyItem(ProjectHierarchy hierarchy, AnalysisResult node, uint id, HierarchyItem parent)
		{
			Hierarchy = hierarchy;
			Node = node;
			ItemId = id;
			Parent = parent;
		}

		public AnalysisResult Node
		{
			get => _node;
			private set => _node = value;
		}

		/// <summary>
		/// Assigning the same node keeps the cached browse object; a different node discards it so
		/// it is rebuilt on demand.
		/// </summary>
		public void SetNode(AnalysisResult node)
		{
			if (Node == node)
				return;
			Node = node;
			Context = null;
			IsLoaded = false;
		}

		public override string ToString() => Node?.Label;

		/// <summary>
		/// Attached in RegisterItem and detached in UnregisterNode, so child changes are routed
		/// back with this wrapper as parent.
		/// </summary>
		internal void HandleCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Hierarchy.ChildrenChangedAffected(this, e);
	}

	/// <summary>
	/// Nested scopes only count. For example, a recursive registration takes the depth from 0 to 1
	/// to 2 and back to 0, and UpdateItemIDs runs once on the last Dispose.
	/// </summary>
	private class UpdateScope : IDisposable
	{
		private readonly ProjectHierarchy _hierarchy;

		public UpdateScope(ProjectHierarchy hierarchy)
		{
			_hierarchy = hierarchy;
			_hierarchy._delayedItemIDUpdateDepth++;
		}

		public void Dispose()
		{
			if (--_hierarchy._delayedItemIDUpdateDepth == 0)
				_hierarchy.UpdateItemIDs();
		}
	}

	/// <summary>
	/// Shared by every ID of a dynamic range. FirstCommandId is the base subtracted from a command
	/// ID to index the dynamic list, and Source is what DynamicCommandProvider.GetCommands
	/// receives.
	/// </summary>
	private class CommandEntry
	{
		public uint FirstCommandId;
		public object Source;
	}

	private struct RemovedItemInfo
	{
		public uint ParentId;

		public RemovedItemInfo(HierarchyItem item)
		{
			// A removed item with no parent records RootItemId as its parent.
			ParentId = item.Parent == null ? RootItemId : item.Parent.ItemId;
		}
	}

	/// <summary>
	/// An empty automation collection. Adding items throws NotSupportedException, and the
	/// containing project is the root's custom ExtObject.
	/// </summary>
	private class ProjectItemsCollection : EnvDTE.ProjectItems, IEnumerable
	{
		private readonly HierarchyItem _item;
		private readonly EnvDTE.DTE _dte;

		public ProjectItemsCollection(HierarchyItem item, EnvDTE.DTE dte)
		{
			_item = item;
			_dte = dte;
		}

		public EnvDTE.ProjectItem Item(object index) => null;

		public IEnumerator GetEnumerator() => new object[0].GetEnumerator();

		public EnvDTE.ProjectItem AddFromFile(string fileName) => throw new NotSupportedException();

		public EnvDTE.ProjectItem AddFromTemplate(string fileName, string name) => throw new NotSupportedException();

		public EnvDTE.ProjectItem AddFromDirectory(string directory) => throw new NotSupportedException();

		public EnvDTE.ProjectItem AddFolder(string name, string kind = "{6BB5F8EF-4483-11D3-8BCF-00C04F8EC28C}") => throw new NotSupportedException();

		public EnvDTE.ProjectItem AddFromFileCopy(string filePath) => throw new NotSupportedException();

		public object Parent => _item.Node;

		public int Count => 0;

		public EnvDTE.DTE DTE => _dte;

		public string Kind => "Items";

		public EnvDTE.Project ContainingProject => _item.Hierarchy.GetCustomProperty(__VSHPROPID.VSHPROPID_ExtObject) as EnvDTE.Project;
	}

	/// <summary>
	/// Automation view of one item. File operations work only when the item's canonical name is a
	/// valid local path, and open state is read from the running document table.
	/// </summary>
	private class ProjectItemAdapter : EnvDTE.ProjectItem
	{
		private readonly ProjectHierarchy _hierarchy;
		private HierarchyItem _item;
		private readonly EnvDTE.Project _project;
		private readonly EnvDTE.DTE _dte;

		public ProjectItemAdapter(ProjectHierarchy hierarchy, HierarchyItem item, EnvDTE.DTE dte)
		{
			_project = hierarchy.GetCustomProperty(__VSHPROPID.VSHPROPID_ExtObject) as EnvDTE.Project;
			_dte = dte;
			_hierarchy = hierarchy;
			_item = item;
		}

		private string GetPhysicalPath()
		{
			DocumentRef name = _item.Node.GetCanonicalName();
			if (name.Kind == DocumentKind.Local && name.IsValid())
				return name.Path;
			return null;
		}

		private IVsRunningDocumentTable GetRunningDocumentTable()
		{
			return _hierarchy.serviceProvider?.GetService(typeof(SVsRunningDocumentTable)) as IVsRunningDocumentTable;
		}

		/// <summary>
		/// Looks the path up in the running document table without taking a lock, so there is no
		/// lock to release. Only the returned doc-data reference is released. It returns false when
		/// there is no physical path, no table, no open document, or the doc data lacks
		/// IVsPersistDocData.
		/// </summary>
		private bool TryGetDocData(out IVsPersistDocData docData)
		{
			docData = null;
			string path = GetPhysicalPath();
			if (path == null)
				return false;
			IVsRunningDocumentTable table = GetRunningDocumentTable();
			if (table == null)
				return false;
			if (table.FindAndLockDocument((uint)_VSRDTFLAGS.RDT_NoLock, path, out IVsHierarchy hierarchy, out uint itemId, out IntPtr docDataPtr, out uint cookie) != ResultSuccess || docDataPtr == IntPtr.Zero)
				return false;
			try
			{
				docData = Marshal.GetObjectForIUnknown(docDataPtr) as IVsPersistDocData;
			}
			finally
			{
				Marshal.Release(docDataPtr);
			}
			return docData != null;
		}

		public bool SaveAs(string newFileName)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Throws for items without a physical path; otherwise it opens the file through the
		/// automation ItemOperations with the requested view kind.
		/// </summary>
		public EnvDTE.Window Open(string viewKind = "{00000000-0000-0000-0000-000000000000}")
		{
			string path = GetPhysicalPath();
			if (path == null)
				throw new InvalidOperationException("Item has no physical path");
			if (viewKind == "{00000000-0000-0000-0000-000000000000}")
				return _dte.ItemOperations.OpenFile(path, "{00000000-0000-0000-0000-000000000000}");
			return _dte.ItemOperations.OpenFile(path, viewKind);
		}

		public void Remove()
		{
			throw new NotSupportedException();
		}

		public void ExpandView()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Only a plain save is supported; a new file name throws. An item that is not open is
		/// silently skipped.
		/// </summary>
		public void Save(string fileName = "")
		{
			if (!string.IsNullOrEmpty(fileName))
				throw new NotSupportedException("SaveAs is not supported");
			if (!TryGetDocData(out IVsPersistDocData docData))
				return;
			docData.SaveDocData(VSSAVEFLAGS.VSSAVE_Save, out string newPath, out int canceled);
		}

		public void Delete()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// An item that is not open in an editor counts as not dirty.
		/// </summary>
		public bool IsDirty
		{
			get
			{
				if (!TryGetDocData(out IVsPersistDocData docData))
					return false;
				docData.IsDocDataDirty(out int dirty);
				return dirty != 0;
			}
			set => throw new NotSupportedException();
		}

		public string get_FileNames(short index)
		{
			return GetPhysicalPath();
		}

		/// <summary>
		/// Each item has at most one file, its physical path.
		/// </summary>
		public short FileCount => (short)(GetPhysicalPath() != null ? 1 : 0);

		public string Name
		{
			get => _item.Node.Label;
			set => throw new NotSupportedException();
		}

		public EnvDTE.ProjectItems Collection => new ProjectItemsCollection(_item, _dte);

		public EnvDTE.Properties Properties => null;

		public EnvDTE.DTE DTE => _dte;

		public string Kind => "VisualGDB";

		public EnvDTE.ProjectItems ProjectItems => null;

		/// <summary>
		/// An item counts as open when the running document table holds doc data for its path.
		/// </summary>
		public bool get_IsOpen(string viewKind = "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}")
		{
			string path = GetPhysicalPath();
			if (path == null)
				return false;
			IVsRunningDocumentTable table = GetRunningDocumentTable();
			if (table == null)
				return false;
			if (table.FindAndLockDocument((uint)_VSRDTFLAGS.RDT_NoLock, path, out IVsHierarchy hierarchy, out uint itemId, out IntPtr docDataPtr, out uint cookie) != ResultSuccess || docDataPtr == IntPtr.Zero)
				return false;
			Marshal.Release(docDataPtr);
			return true;
		}

		public object Object => _item.Node;

		public object get_Extender(string extenderName)
		{
			return null;
		}

		public object ExtenderNames => null;

		public string ExtenderCATID => null;

		public bool Saved
		{
			get => !IsDirty;
			set => throw new NotSupportedException();
		}

		public EnvDTE.ConfigurationManager ConfigurationManager => null;

		public EnvDTE.FileCodeModel FileCodeModel => null;

		public EnvDTE.Document Document => null;

		public EnvDTE.Project SubProject => null;

		public EnvDTE.Project ContainingProject => _project;
	}

	/// <summary>
	/// Command target for one context menu, bound to the item list selected when the menu was
	/// shown. It caches the dynamic command list per command source so QueryStatus and Exec on the
	/// same range share one lookup.
	/// </summary>
	private class CommandTarget : IOleCommandTarget, ICommandSource
	{
		private readonly List<HierarchyItem> _items;
		private readonly ProjectHierarchy _hierarchy;
		private DynamicCommandItem[] _cachedCommands;
		private object _cachedCommandSource;

		public CommandTarget(List<HierarchyItem> items, ProjectHierarchy hierarchy)
		{
			_items = items;
			_hierarchy = hierarchy;
		}

		/// <summary>
		/// Copy, Cut and Paste use checks over the bound items. Dynamic IDs are indexed by offset
		/// from the range start: a first ID of 500 and cmdID 502 selects entry 2. An entry in range
		/// is enabled; one out of range is supported but invisible. Other commands poll every item:
		/// any false hides them, all true enables them, and all null leaves them untouched.
		/// </summary>
		public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
		{
			bool supported = false;
			object[] commands = _hierarchy.QueryStandardCommands(pguidCmdGroup, prgCmds?.ArraySelect(c => c.cmdID));
			if (commands != null)
			{
				for (int cmd = 0; cmd < (int)cCmds; cmd++)
				{
					object command = commands.TryGet(cmd);
					bool handleSupported = false;

					if (command is StandardCommand standardCommand)
					{
						switch (standardCommand)
						{
							case StandardCommand.Copy:
							case StandardCommand.Cut:
								if (_hierarchy.CanNodesBeCutOrCopied(_items))
								{
									prgCmds[cmd].cmdf = (uint)(OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
									handleSupported = true;
								}
								break;
							case StandardCommand.Paste:
								if (_hierarchy.CanNodesBePasted(_items))
								{
									prgCmds[cmd].cmdf = (uint)(OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
									handleSupported = true;
								}
								break;
						}
					}

					if (handleSupported)
						supported = true;
					else if (command is CommandEntry entry)
					{
						DynamicCommandItem[] dynamicCommands = GetDynamicCommands(entry.Source);
						prgCmds[cmd].cmdf = 0;
						if (dynamicCommands != null && dynamicCommands.Length != 0)
						{
							DynamicCommandItem dynamicCommand = dynamicCommands.TryGet((int)(prgCmds[cmd].cmdID - entry.FirstCommandId));
							if (dynamicCommand != null)
							{
								supported = true;
								prgCmds[cmd].cmdf = (uint)(OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
								// The OLECMDTEXT block holds the flags at offset 0, the written
								// length at 4, the buffer size at 8 and the characters from 12.
								// The name plus a NUL is copied up to the buffer size: "Build" is
								// 6 characters, so a 4-character buffer receives 4.
								if (pCmdText != IntPtr.Zero && Marshal.ReadInt32(pCmdText, 0) == (int)OLECMDTEXTF.OLECMDTEXTF_NAME)
								{
									Marshal.WriteInt32(pCmdText, 0, (int)OLECMDTEXTF.OLECMDTEXTF_NAME);
									int bufferSize = Marshal.ReadInt32(pCmdText, 8);
									char[] text = (dynamicCommand.ToString() + "\0").ToCharArray();
									int length = Math.Min(text.Length, bufferSize);
									Marshal.WriteInt32(pCmdText, 4, length);
									Marshal.Copy(text, 0, new IntPtr(pCmdText.ToInt64() + 12L), length);
								}
							}
							else
								prgCmds[cmd].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE);
						}
					}
					else if (command != null)
					{
						// Distinct collapses identical states, and the filter then drops the null
						// answers from items without an opinion.
						bool?[] states = _items.Select(item => item.Node.Commands?.QueryCommandState(command))
							.Distinct()
							.Where(state => state.HasValue)
							.ToArray();
						if (states.Length != 0)
						{
							if (states.Contains(false))
								prgCmds[cmd].cmdf = (uint)OLECMDF.OLECMDF_INVISIBLE;
							else
								prgCmds[cmd].cmdf = (uint)(OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
							supported = true;
						}
					}
				}
			}

			if (supported)
				return ResultSuccess;
			return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
		}

		/// <summary>
		/// The cache is keyed by source through Equals. On a miss, the first item whose handler is
		/// a DynamicCommandProvider and returns a non-null list supplies the commands. A null
		/// result is cached as well.
		/// </summary>
		private DynamicCommandItem[] GetDynamicCommands(object source)
		{
			DynamicCommandItem[] result = null;
			if (_cachedCommandSource?.Equals(source) ?? false)
				result = _cachedCommands;
			else
			{
				foreach (var item in _items)
				{
					if (result == null)
						result = (item.Node.Commands as DynamicCommandProvider)?.GetCommands(source);
					if (result != null)
						break;
				}
				_cachedCommands = result;
				_cachedCommandSource = source;
			}
			return result;
		}

		/// <summary>
		/// Dynamic commands run by offset. A missing entry reports not supported, while exceptions
		/// are reported and still return S_OK. Cut, Copy and Paste go to the hierarchy using the
		/// bound items. Any other command runs on every item whose handler reports it enabled.
		/// </summary>
		public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			object command = _hierarchy.QueryStandardCommands(pguidCmdGroup, nCmdID)?.TryGet(0);
			if (command is CommandEntry entry)
			{
				try
				{
					DynamicCommandItem dynamicCommand = GetDynamicCommands(entry.Source)?.TryGet((int)(nCmdID - entry.FirstCommandId));
					if (dynamicCommand == null)
						return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
					dynamicCommand.Execute();
				}
				catch (Exception ex)
				{
					ErrorReporter.ReportException(ex);
				}
				return ResultSuccess;
			}

			if (command != null)
			{
				if (command is StandardCommand standardCommand)
				{
					switch (standardCommand)
					{
						case StandardCommand.Cut:
							_hierarchy.StandardCopyOrCut(_items, true);
							return ResultSuccess;
						case StandardCommand.Copy:
							_hierarchy.StandardCopyOrCut(_items, false);
							return ResultSuccess;
						case StandardCommand.Paste:
							_hierarchy.StandardPaste(_items);
							return ResultSuccess;
					}
				}

				var handlers = new List<ICommandHandler>();
				foreach (var item in _items)
				{
					ICommandHandler handler = item.Node.Commands;
					bool enabled = handler != null && handler.QueryCommandState(command).GetValueOrDefault();
					if (enabled)
						handlers.Add(item.Node.Commands);
				}

				// Captured before the loop empties the list, so S_OK still reflects whether any
				// handler was enabled.
				bool anyHandlers = handlers.Count > 0;
				ICommandHandler[] processedHandlers = null;
				// An ITransformer may run the command for several handlers at once and
				// list them in processedHandlers. Those are dropped from the queue, and if the
				// current handler was among them it is not run again on its own.
				while (handlers.Count > 0)
				{
					ICommandHandler handler = handlers.First();
					try
					{
						bool done = false;
						if (handler is ITransformer multiItemHandler)
						{
							// The transformer receives every handler still queued, so it can
							// process the whole group at once.
							multiItemHandler.Transform(this, command, handlers.ToArray(), out processedHandlers);
							if (!processedHandlers.IsNullOrEmpty())
							{
								handlers = handlers.Except(processedHandlers).ToList();
								done = !handlers.Contains(handler);
							}
						}
						if (!done)
							handler.ExecuteCommand(this, command);
					}
					catch (Exception ex)
					{
						ErrorReporter.ReportException(ex);
					}
					handlers.Remove(handler);
				}

				if (anyHandlers)
					return ResultSuccess;
			}
			return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
		}
	}
}
