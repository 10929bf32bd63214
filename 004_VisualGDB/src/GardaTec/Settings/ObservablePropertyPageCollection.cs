using System;
using System.Collections.Generic;
using System.Linq;

namespace GardaTec.Settings
{
	/// <summary>
	/// The pages of a settings editor: a tree of pages, each showing one property sheet (or none,
	/// for a page that only groups other pages). Dirty state and commits cover all sheets.
	/// </summary>
	public class ObservablePropertyPageCollection
	{
		readonly List<PageNode> _TopLevelNodes = new List<PageNode>();

		public PageNode[] TopLevelNodes => _TopLevelNodes.ToArray();

		public event Action IsDirtyChanged;

		/// <summary>
		/// Adds a page under the parent (null for a top-level page).
		/// </summary>
		public PageNode AddPage(PageNode parent, string name, ObservablePropertySheet sheet)
		{
			var page = new PageNode(this, sheet, name) { Parent = parent };
			if (parent != null)
				parent.Pages.Add(page);
			else
				_TopLevelNodes.Add(page);
			if (sheet != null)
				sheet.Changed += () => IsDirtyChanged?.Invoke();
			return page;
		}

		public IEnumerable<PageNode> AllPages => Enumerate(_TopLevelNodes);

		static IEnumerable<PageNode> Enumerate(IEnumerable<PageNode> pages)
		{
			foreach (var page in pages)
			{
				yield return page;
				foreach (var child in Enumerate(page.Pages))
					yield return child;
			}
		}

		IEnumerable<ObservablePropertySheet> Sheets => AllPages.Select(p => p.Sheet).Where(s => s != null).Distinct();

		public bool IsDirty => Sheets.Any(s => s.IsDirty);

		public void Commit()
		{
			foreach (var sheet in Sheets)
				sheet.Commit();
		}

		/// <summary>
		/// Follows the page names from the top level down. Null for a null or empty path, or a
		/// path that leads nowhere.
		/// </summary>
		public PageNode TryLocatePageByPath(string[] path)
		{
			if (path == null || path.Length == 0)
				return null;
			IEnumerable<PageNode> level = _TopLevelNodes;
			PageNode page = null;
			foreach (var name in path)
			{
				page = level.FirstOrDefault(p => p.Name == name);
				if (page == null)
					return null;
				level = page.Pages;
			}
			return page;
		}

		/// <summary>
		/// Sets each page's DirectMatchCount to the number of properties of its own sheet whose
		/// title contains the filter (case-insensitively; an empty filter matches all) and
		/// returns the total.
		/// </summary>
		public int ApplyMatchCounts(string filter)
		{
			int total = 0;
			foreach (var page in AllPages)
			{
				page.DirectMatchCount = page.Sheet?.AllPropertyNodes.Count(n => string.IsNullOrEmpty(filter) || (n.Name ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) ?? 0;
				total += page.DirectMatchCount;
			}
			return total;
		}

		/// <summary>
		/// Puts the top-level nodes of every page's sheet into the target, page by page.
		/// </summary>
		public void ExportAllNodes(IObservableList<ObservablePropertySheet.NodeBase> target)
		{
			foreach (var sheet in Sheets)
				target.AddRange(sheet.Nodes);
		}

		public class PageNode : HighlightableTreeNode<PageNode, CacheScope>
		{
			public readonly ObservablePropertyPageCollection Collection;
			public readonly ObservablePropertySheet Sheet;

			public PageNode(ObservablePropertyPageCollection collection, ObservablePropertySheet sheet, string name) : base(CacheScope.Highlight, name)
			{
				Collection = collection;
				Sheet = sheet;
			}

			public PageNode Parent { get; internal set; }

			public IObservableList<PageNode> Pages => Children;

			/// <summary>
			/// Null for a page without a sheet.
			/// </summary>
			public ObservablePropertySheet.NodeBase[] TopLevelPropertyNodes => Sheet?.Nodes;

			/// <summary>
			/// Set by ObservablePropertyPageCollection.ApplyMatchCounts.
			/// </summary>
			public int DirectMatchCount { get; internal set; }

			/// <summary>
			/// The page names from the top level down to this page.
			/// </summary>
			public string[] RecomputePath()
			{
				var path = new List<string>();
				for (var page = this; page != null; page = page.Parent)
					path.Insert(0, page.Name);
				return path.ToArray();
			}

			/// <summary>
			/// A page whose own properties match the filter stays visible even when its name does
			/// not.
			/// </summary>
			public override FilterResult ApplyTextFilter(string filter)
			{
				var result = base.ApplyTextFilter(filter);
				if (result.Layers == MatchReason.NotMatched && DirectMatchCount > 0)
					return new FilterResult(ProgressPhase.Start, MatchReason.DescendantNodesMatched);
				return result;
			}
		}
	}
}
