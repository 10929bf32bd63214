/*
 * Turns the tags handed to RebuildNodes into the rows of the tracepoint list. Rebuild replaces
 * every node. It sets the tags out flat, under a folder for each source file, or under the virtual
 * folder path each tag carries, and it adds the user's empty virtual folders. It then sorts with
 * Compare and restores expansion and the selected row. The operations edit the tags themselves
 * (state, name, folder path), then notify the rows or rebuild them. The stored empty folders
 * follow renames, moves and deletes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using GardaTec.Debugging.Tracing.ToolWindows.Models.BackingData;
using ZalmeZa.Debugging.Tracing;

namespace GardaTec.Debugging.Tracing.ToolWindows.Models
{
	/// <summary>
	/// The rows of the tracepoint list, built from the tracepoint tags that the scan of the sources
	/// found (RebuildNodes): flat, grouped by source file, or in the virtual folders that the tags
	/// name. Its operations edit the tags (enable, disable, delete, rename, move to another virtual
	/// folder) and rebuild the rows; expanded folders are remembered across rebuilds.
	/// </summary>
	public class CodedTracepointNodeCollection
	{
		public enum TracepointOperation
		{
			Enable,
			Disable,
			ToggleEnabled,
			Delete,
		}

		public enum TracepointSortMode
		{
			Name,
			Location,
			Symbol,
			Level,
			Timestamp,
			EventCount,
		}

		public class TracepointRenameRequest
		{
			public readonly TracepointNodeBase Node;
			public readonly string NewName;

			public TracepointRenameRequest(TracepointNodeBase node, string newName)
			{
				Node = node;
				NewName = newName;
			}
		}

		/// <summary>
		/// A tracepoint found under a walk's start, with the folder it stands in (null at the top).
		/// </summary>
		public struct FoundTracepoint
		{
			public TracepointNode Node;
			public TracepointFolderNode Folder;
		}

		readonly DebuggerGuiService _DebuggerGUI;
		readonly PortableGUIService _GUIService;
		/// <summary>
		/// The tags from the last RebuildNodes, minus those deleted through Modify; every rebuild
		/// starts from this array.
		/// </summary>
		ITagSource[] _Tracepoints = new ITagSource[0];
		TracepointGroupingMode _GroupingMode = TracepointGroupingMode.ByFolder;
		TracepointSortMode _SortMode = TracepointSortMode.Location;
		bool _SortDescending;
		HashSet<TracepointGroup> _SelectedTracepoints = new HashSet<TracepointGroup>();
		/// <summary>
		/// Paths of virtual folders that the user created, given from the top down; each rebuild in
		/// folder grouping adds them whether or not a tag lies in them.
		/// </summary>
		readonly List<string[]> _EmptyVirtualFolders = new List<string[]>();
		/// <summary>
		/// Nodes marked by ToggleNodesFlaggedForMove and waiting for MoveFlaggedNodes; null when
		/// none are marked.
		/// </summary>
		TracepointNodeBase[] _FlaggedForMove;
		TraceGUIState _GUIState;

		public CodedTracepointNodeCollection(DebuggerGuiService debuggerGUI, PortableGUIService guiService)
		{
			_DebuggerGUI = debuggerGUI;
			_GUIService = guiService;
			Tree.FilterSource = NodeExpansionManager;
		}

		public NodeFilterManager<TracepointNodeBase> Tree { get; } = new NodeFilterManager<TracepointNodeBase>(true);

		public PersistentExpansionManager NodeExpansionManager { get; } = new PersistentExpansionManager();

		/// <summary>
		/// Moving tracepoints edits their source files: while set, the user is asked first.
		/// </summary>
		public bool ConfirmTracepointMoves { get; set; } = true;

		public TraceGUIState GUIState
		{
			get => _GUIState;
			set
			{
				_GUIState = value;
				// Each tracepoint row is told about the new state so that it can raise a change of
				// its event count text where needed.
				foreach (var node in AllTracepointNodes)
					node.RaiseEventCountTextChangedIfNeeded();
			}
		}

		public IEnumerable<TracepointNode> AllTracepointNodes => GetAllTracepointsRecursively(new RootNodeSource<TracepointNodeBase>(Tree.Nodes)).Select(t => t.Node);

		public static IEnumerable<FoundTracepoint> GetAllTracepointsRecursively(RootNodeSource<TracepointNodeBase> source)
		{
			// The walk starts with the folder above each root, so tracepoints lying directly
			// inside a nested start node still report their folder.
			foreach (var root in source.Roots)
				foreach (var found in Walk(root, root.ParentNode as TracepointFolderNode))
					yield return found;
		}

		static IEnumerable<FoundTracepoint> Walk(TracepointNodeBase node, TracepointFolderNode folder)
		{
			// Children are copied when the lazy walk reaches a node, so the walk goes over them as
			// they were then, even if the caller changes the tree in between.
			if (node is TracepointNode tracepoint)
				yield return new FoundTracepoint { Node = tracepoint, Folder = folder };
			else if (node.HasChildren)
				foreach (var child in node.Children.ToArray())
					foreach (var found in Walk(child, node as TracepointFolderNode ?? folder))
						yield return found;
		}

		public bool IsSelected(TracepointGroup tracepoint) => tracepoint != null && _SelectedTracepoints.Contains(tracepoint);

		/// <summary>
		/// The tracepoints of the trace session whose events are selected: their rows are
		/// highlighted.
		/// </summary>
		public void SetSelectedTracepoints(HashSet<TracepointGroup> tracepoints)
		{
			_SelectedTracepoints = tracepoints ?? new HashSet<TracepointGroup>();
		}

		public void RebuildNodes(ITagSource[] tracepoints, TracepointGroupingMode groupingMode)
		{
			// Null counts as no tags; the grouping mode is kept for later rebuilds such as those
			// from SortBy or Rename.
			_Tracepoints = tracepoints ?? new ITagSource[0];
			_GroupingMode = groupingMode;
			Rebuild();
		}

		void Rebuild()
		{
			// Every node is about to be replaced, so the selection is remembered by tag object or
			// by folder path.
			string[] selectedPath = null;
			var selectedTag = (Tree.SelectedNode as TracepointNode)?.Tracepoint;
			if (Tree.SelectedNode is TracepointFolderNode selectedFolder)
				selectedPath = selectedFolder.GetFolderPath(true);

			using (Tree.SuspendRefresh(true))
			{
				foreach (var node in Tree.Nodes)
					node.Dispose();
				Tree.Nodes.Clear();

				var roots = new List<TracepointNodeBase>();
				var folders = new Dictionary<string, TracepointFolderNode>();
				// Empty virtual folders are added only in folder grouping, so other modes hide
				// them but keep them.
				if (_GroupingMode == TracepointGroupingMode.ByFolder)
					foreach (var path in _EmptyVirtualFolders)
						GetFolder(roots, folders, path, true);

				foreach (var tag in _Tracepoints)
				{
					TracepointFolderNode folder = null;
					// A tag with no folder path gets an empty one, for which GetFolder returns
					// null, so it stays at the top; in file grouping each file is a one-level
					// folder that is not virtual, and tags with no file stay at the top.
					if (_GroupingMode == TracepointGroupingMode.ByFolder)
						folder = GetFolder(roots, folders, tag.FolderPath ?? new string[0], true);
					else if (_GroupingMode == TracepointGroupingMode.ByFile && tag.Location.File != null)
						folder = GetFolder(roots, folders, new[] { tag.Location.File }, false);

					var node = new TracepointNode(this, folder, tag);
					if (folder == null)
						roots.Add(node);
					else
						folder.AddChild(node);
				}

				roots.Sort(Compare);
				foreach (var root in roots)
					SortRecursively(root);
				Tree.Nodes.AddRange(roots);

				foreach (var folder in folders.Values)
					NodeExpansionManager.ApplyStoredExpansion(folder);
			}

			// A tag is found again by reference, so it must be the same ITagSource object after
			// the rebuild; when nothing matches, no row is selected.
			if (selectedTag != null)
				Tree.SelectedNode = AllTracepointNodes.FirstOrDefault(n => n.Tracepoint == selectedTag);
			else if (selectedPath != null)
				Tree.SelectedNode = FindFolder(selectedPath);
		}

		TracepointFolderNode GetFolder(List<TracepointNodeBase> roots, Dictionary<string, TracepointFolderNode> folders, string[] path, bool isVirtual)
		{
			TracepointFolderNode parent = null;
			for (int i = 0; i < path.Length; i++)
			{
				// Each prefix of the path is a key of its own, joined with line breaks: ["A","B"]
				// gives "A" and "A\nB". Folders with the same name under different parents stay
				// apart, and a shared prefix is made only once.
				string key = string.Join("\n", path.Take(i + 1));
				if (!folders.TryGetValue(key, out var folder))
				{
					folders[key] = folder = new TracepointFolderNode(this, parent, path[i], isVirtual);
					if (parent == null)
						roots.Add(folder);
					else
						parent.AddChild(folder);
				}
				parent = folder;
			}
			return parent;
		}

		TracepointFolderNode FindFolder(string[] path)
		{
			IEnumerable<TracepointNodeBase> level = Tree.Nodes;
			TracepointFolderNode folder = null;
			foreach (var name in path)
			{
				// A name must match exactly, and at each level the first folder with that name is
				// taken; an empty path gives null.
				folder = level.OfType<TracepointFolderNode>().FirstOrDefault(f => f.Name == name);
				if (folder == null)
					return null;
				level = folder.HasChildren ? folder.Children : Enumerable.Empty<TracepointNodeBase>();
			}
			return folder;
		}

		void SortRecursively(TracepointNodeBase node)
		{
			if (!(node is TracepointFolderNode) || !node.HasChildren)
				return;
			node.Children.Sort(Compare);
			foreach (var child in node.Children)
				SortRecursively(child);
		}

		/// <summary>
		/// Folders come before tracepoints (by name); tracepoints follow the sort mode.
		/// </summary>
		int Compare(TracepointNodeBase left, TracepointNodeBase right)
		{
			var l = left as TracepointNode;
			var r = right as TracepointNode;
			// Folders come first and compare by name, ignoring case; the descending flag is
			// applied only after the switch, so folders stay first and in name order either way.
			if (l == null || r == null)
			{
				if (l == null && r == null)
					return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
				return l == null ? -1 : 1;
			}

			int result;
			switch (_SortMode)
			{
				case TracepointSortMode.Location:
					result = string.Compare(l.Tracepoint.Location.File, r.Tracepoint.Location.File, StringComparison.OrdinalIgnoreCase);
					if (result == 0)
						result = l.Tracepoint.Location.Line.CompareTo(r.Tracepoint.Location.Line);
					break;
				case TracepointSortMode.Symbol:
					result = string.Compare(l.Symbol, r.Symbol, StringComparison.Ordinal);
					break;
				case TracepointSortMode.Level:
					result = l.Tracepoint.Level.CompareTo(r.Tracepoint.Level);
					break;
				case TracepointSortMode.Timestamp:
					result = Nullable.Compare(l.LastEventTime, r.LastEventTime);
					break;
				case TracepointSortMode.EventCount:
					result = l.EventCount.CompareTo(r.EventCount);
					break;
				default:
					result = string.Compare(l.Name, r.Name, StringComparison.OrdinalIgnoreCase);
					break;
			}
			return _SortDescending ? -result : result;
		}

		/// <summary>
		/// Sorting again by the same column reverses the order.
		/// </summary>
		public void SortBy(TracepointSortMode mode)
		{
			// Sorted by Location ascending, SortBy(Location) turns to descending and a second call
			// turns back; SortBy(Name) from either state starts ascending.
			_SortDescending = mode == _SortMode && !_SortDescending;
			_SortMode = mode;
			Rebuild();
		}

		/// <summary>
		/// Applies the operation to the tracepoints of the nodes (with those inside the folders
		/// among them); deleting a virtual folder deletes its tracepoints and the folder.
		/// </summary>
		public void Modify(TracepointOperation op, TracepointNodeBase[] nodes, Action completed = null)
		{
			if (nodes == null || nodes.Length == 0)
				return;

			// Folders among the nodes bring every tracepoint under them; Distinct drops a
			// tracepoint picked both directly and through its folder.
			var tags = GetAllTracepointsRecursively(new RootNodeSource<TracepointNodeBase>(nodes)).Select(t => t.Node).Distinct().ToArray();
			if (op == TracepointOperation.Delete)
			{
				// The question is asked only when tracepoints are affected, so an empty folder is
				// deleted without asking; answering no returns without calling completed.
				if (tags.Length > 0 && !_GUIService.MessageBoxes.Ask(string.Format("Delete {0} tracepoint(s) from the source files?", tags.Length), CommonMessageBoxImageType.Question))
					return;
				foreach (var node in tags)
					node.Tracepoint.Delete();
				foreach (var folder in nodes.OfType<TracepointFolderNode>().Where(f => f.IsVirtual))
				{
					var path = folder.GetFolderPath(true);
					// Removes the folder's path and every stored path under it: deleting ["A"]
					// also forgets ["A","B"].
					_EmptyVirtualFolders.RemoveAll(p => p.Length >= path.Length && p.Take(path.Length).SequenceEqual(path));
				}
				_Tracepoints = _Tracepoints.Except(tags.Select(t => t.Tracepoint)).ToArray();
				Rebuild();
			}
			else
			{
				foreach (var node in tags)
				{
					switch (op)
					{
						case TracepointOperation.Enable:
							node.Tracepoint.State = "1";
							break;
						case TracepointOperation.Disable:
							node.Tracepoint.State = "0";
							break;
						case TracepointOperation.ToggleEnabled:
							// Writes "0" only when the state reads as enabled; a state that reads
							// as false or null becomes "1". The rows are notified rather than
							// rebuilt.
							node.Tracepoint.State = node.Tracepoint.ToNullableBool() == true ? "0" : "1";
							break;
					}
					node.NotifyTracepointChanged();
					node.InvalidateIsChecked();
				}
			}
			completed?.Invoke();
		}

		/// <summary>
		/// Renames tracepoints in their tags; renaming a virtual folder moves its tracepoints into
		/// the folder of the new name.
		/// </summary>
		public void Rename(TracepointRenameRequest[] requests)
		{
			bool rebuild = false;
			// Empty names are skipped, and only virtual folders can be renamed; a folder for a
			// source file is left as it is.
			foreach (var request in requests.Where(r => !string.IsNullOrEmpty(r.NewName)))
			{
				if (request.Node is TracepointNode tracepoint)
				{
					tracepoint.Tracepoint.Name = request.NewName;
					tracepoint.NotifyTracepointChanged();
				}
				else if (request.Node is TracepointFolderNode folder && folder.IsVirtual)
				{
					var oldPath = folder.GetFolderPath(true);
					// GetFolderPath(false) is the path above the folder. Renaming ["A","B"] to C
					// gives ["A","C"], and a tag in ["A","B","D"] moves to ["A","C","D"].
					var newPath = folder.GetFolderPath(false).Concat(new[] { request.NewName }).ToArray();
					foreach (var found in GetAllTracepointsRecursively(new RootNodeSource<TracepointNodeBase>(folder)))
					{
						var tagPath = found.Node.Tracepoint.FolderPath ?? new string[0];
						found.Node.Tracepoint.FolderPath = newPath.Concat(tagPath.Skip(oldPath.Length)).ToArray();
					}
					// Stored empty folders under the old path move with it. Only a folder rename
					// triggers the rebuild below.
					for (int i = 0; i < _EmptyVirtualFolders.Count; i++)
						if (_EmptyVirtualFolders[i].Take(oldPath.Length).SequenceEqual(oldPath))
							_EmptyVirtualFolders[i] = newPath.Concat(_EmptyVirtualFolders[i].Skip(oldPath.Length)).ToArray();
					rebuild = true;
				}
			}
			if (rebuild)
				Rebuild();
		}

		/// <summary>
		/// Adds an empty virtual folder in the selected one (or at the top), with a name no folder
		/// there has yet, and selects it.
		/// </summary>
		public void CreateNewVirtualFolder()
		{
			if (_GroupingMode != TracepointGroupingMode.ByFolder)
				throw new Exception("Virtual folders are shown only when tracepoints are grouped by folder");

			// The new folder goes into the nearest virtual folder at or above the selection.
			var parent = SelectedVirtualFolder;
			var parentPath = parent?.GetFolderPath(true) ?? new string[0];
			var siblings = parent == null ? Tree.Nodes : (parent.HasChildren ? parent.Children : Enumerable.Empty<TracepointNodeBase>());
			string name = "New Folder";
			// Only sibling folders count: the names tried are New Folder, New Folder 2, New Folder
			// 3, and so on until one is free.
			for (int i = 2; siblings.OfType<TracepointFolderNode>().Any(f => f.Name == name); i++)
				name = "New Folder " + i;

			var path = parentPath.Concat(new[] { name }).ToArray();
			_EmptyVirtualFolders.Add(path);
			Rebuild();
			Tree.SelectedNode = FindFolder(path);
		}

		TracepointFolderNode SelectedVirtualFolder
		{
			get
			{
				for (var node = Tree.SelectedNode; node != null; node = node.ParentNode)
					if (node is TracepointFolderNode folder && folder.IsVirtual)
						return folder;
				return null;
			}
		}

		/// <summary>
		/// Expands or collapses the selected nodes with everything under them.
		/// </summary>
		public void UpdateExpansionRecursively(bool expand)
		{
			foreach (var node in Tree.SelectedNodes ?? new TracepointNodeBase[0])
				SetExpansion(node, expand);
		}

		static void SetExpansion(TracepointNodeBase node, bool expand)
		{
			if (!node.HasChildren)
				return;
			node.SetIsExpandedFromGUIThread(expand, ItemState.UserAction);
			foreach (var child in node.Children)
				SetExpansion(child, expand);
		}

		/// <summary>
		/// Marks the nodes to be moved, or unmarks them when all of them already are.
		/// </summary>
		public void ToggleNodesFlaggedForMove(TracepointNodeBase[] nodes)
		{
			// Earlier marks are always cleared first. If every given node was already marked, the
			// call only unmarks; otherwise the given nodes replace the old set.
			foreach (var node in _FlaggedForMove ?? new TracepointNodeBase[0])
				node.IsFlaggedForMove = false;
			if (_FlaggedForMove != null && nodes.All(n => _FlaggedForMove.Contains(n)))
			{
				_FlaggedForMove = null;
				return;
			}
			_FlaggedForMove = nodes;
			foreach (var node in nodes)
				node.IsFlaggedForMove = true;
		}

		public void MoveFlaggedNodes(TracepointNodeBase target)
		{
			if (_FlaggedForMove == null)
				return;
			var nodes = _FlaggedForMove;
			// The marked array is passed back in, so it always takes the unmark branch and the
			// marks are cleared before the move.
			ToggleNodesFlaggedForMove(nodes);
			MoveNodes(nodes, target);
		}

		/// <summary>
		/// Moves the nodes into the virtual folder of the target (the folder itself, or the one that
		/// the target tracepoint stands in; the top level for none). The tags' folder paths change,
		/// so the rows are rebuilt.
		/// </summary>
		public void MoveNodes(TracepointNodeBase[] nodes, TracepointNodeBase target)
		{
			if (_GroupingMode != TracepointGroupingMode.ByFolder)
				throw new Exception("Tracepoints can be moved between folders only when they are grouped by folder");

			TracepointFolderNode targetFolder = null;
			// The nearest folder at or above the target decides where the nodes go; a null target,
			// or one at the top, means the top level.
			for (var node = target; node != null && targetFolder == null; node = node.ParentNode)
				targetFolder = node as TracepointFolderNode;
			var targetPath = targetFolder?.GetFolderPath(true) ?? new string[0];

			var moves = new List<KeyValuePair<ITagSource, string[]>>();
			var movedFolders = new List<KeyValuePair<string[], string[]>>();
			foreach (var node in nodes)
			{
				if (node is TracepointNode tracepoint)
					moves.Add(new KeyValuePair<ITagSource, string[]>(tracepoint.Tracepoint, targetPath));
				else if (node is TracepointFolderNode folder && folder.IsVirtual)
				{
					var oldPath = folder.GetFolderPath(true);
					// A folder cannot go into itself or a folder under it.
					if (targetPath.Length >= oldPath.Length && targetPath.Take(oldPath.Length).SequenceEqual(oldPath))
						continue;
					// A moved folder keeps its name, and its tags keep their path below it: folder
					// ["X","A"] moved to ["Y"] becomes ["Y","A"], and a tag in ["X","A","C"] goes
					// to ["Y","A","C"].
					var newPath = targetPath.Concat(new[] { folder.Name }).ToArray();
					foreach (var found in GetAllTracepointsRecursively(new RootNodeSource<TracepointNodeBase>(folder)))
						moves.Add(new KeyValuePair<ITagSource, string[]>(found.Node.Tracepoint, newPath.Concat((found.Node.Tracepoint.FolderPath ?? new string[0]).Skip(oldPath.Length)).ToArray()));
					movedFolders.Add(new KeyValuePair<string[], string[]>(oldPath, newPath));
				}
			}

			if (moves.Count == 0 && movedFolders.Count == 0)
				return;
			// The question counts tag moves, so moving only empty folders asks nothing; tags and
			// stored folder paths change only after the user agrees.
			if (ConfirmTracepointMoves && moves.Count > 0 && !_GUIService.MessageBoxes.Ask(string.Format("Move {0} tracepoint(s) to {1}? This edits their tags in the source files.", moves.Count, targetPath.Length == 0 ? "the top level" : string.Join("/", targetPath)), CommonMessageBoxImageType.Question))
				return;

			foreach (var move in moves)
				move.Key.FolderPath = move.Value;
			foreach (var folder in movedFolders)
				for (int i = 0; i < _EmptyVirtualFolders.Count; i++)
					if (_EmptyVirtualFolders[i].Take(folder.Key.Length).SequenceEqual(folder.Key))
						_EmptyVirtualFolders[i] = folder.Value.Concat(_EmptyVirtualFolders[i].Skip(folder.Key.Length)).ToArray();
			Rebuild();
		}
	}
}
