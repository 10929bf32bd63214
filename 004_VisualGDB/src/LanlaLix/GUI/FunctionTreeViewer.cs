using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LanlaLix.GUI
{
	/// <summary>
	/// The function tree of a profiling report: each node of the report's call tree (a function, a
	/// line, an interrupt handler...) with its inclusive and exclusive samples and times, its
	/// children shown when it is expanded, in the order that SortMode says. A double click on a node
	/// asks (GoToLocation) for its source location.
	/// </summary>
	public class FunctionTreeViewer : TreeView
	{
		FunctionTreeSortMode _SortMode = FunctionTreeSortMode.InclusiveThenExclusiveSamples;
		ICallTreeNode[] _Roots = new ICallTreeNode[0];

		/// <summary>
		/// Raised when the user double-clicks a node (Location: its address, source file and
		/// zero-based line).
		/// </summary>
		public event Action<FunctionTreeViewer, AddressInfo> GoToLocation;

		public FunctionTreeViewer()
		{
			MouseDoubleClick += OnMouseDoubleClick;
		}

		public FunctionTreeSortMode SortMode
		{
			get => _SortMode;
			set
			{
				_SortMode = value;
				ShowNodes(_Roots);
			}
		}

		/// <summary>
		/// Shows the top-level nodes of a report (none: an empty tree).
		/// </summary>
		public void ShowNodes(IEnumerable<ICallTreeNode> roots)
		{
			_Roots = roots?.ToArray() ?? new ICallTreeNode[0];
			Items.Clear();
			foreach (var node in Sort(_Roots))
				Items.Add(CreateItem(node));
		}

		TreeViewItem CreateItem(ICallTreeNode node)
		{
			var item = new TreeViewItem { Header = Describe(node), Tag = node };
			if (node.HasChildren)
			{
				// The children are listed when the node is first expanded; the placeholder lets
				// the tree show the expander before that.
				item.Items.Add(null);
				item.Expanded += OnItemExpanded;
			}
			return item;
		}

		void OnItemExpanded(object sender, RoutedEventArgs e)
		{
			var item = (TreeViewItem)sender;
			if (e.OriginalSource != item)
				return;
			item.Expanded -= OnItemExpanded;
			item.Items.Clear();
			foreach (var child in Sort(((ICallTreeNode)item.Tag).GetChildren() ?? new ICallTreeNode[0]))
				item.Items.Add(CreateItem(child));
		}

		void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if ((SelectedItem as TreeViewItem)?.Tag is ICallTreeNode node)
				GoToLocation?.Invoke(this, node.Info);
		}

		IEnumerable<ICallTreeNode> Sort(IEnumerable<ICallTreeNode> nodes)
		{
			switch (_SortMode)
			{
				case FunctionTreeSortMode.InclusiveThenExclusiveSamples:
					return nodes.OrderByDescending(n => n.InclusiveSamples).ThenByDescending(n => n.ExclusiveSamples);
				case FunctionTreeSortMode.ExclusiveThenInclusiveSamples:
					return nodes.OrderByDescending(n => n.ExclusiveSamples).ThenByDescending(n => n.InclusiveSamples);
				case FunctionTreeSortMode.ExclusiveTime:
					return nodes.OrderByDescending(n => n.ExclusiveTime);
				case FunctionTreeSortMode.InclusiveTime:
					return nodes.OrderByDescending(n => n.InclusiveTime);
				case FunctionTreeSortMode.ExclusiveTimeAverage:
					return nodes.OrderByDescending(n => Average(n.ExclusiveTime, n.ExclusiveSamples));
				case FunctionTreeSortMode.InclusiveTimeAverage:
					return nodes.OrderByDescending(n => Average(n.InclusiveTime, n.InclusiveSamples));
				default:
					return nodes;
			}
		}

		static double Average(long time, int samples) => samples == 0 ? 0 : (double)time / samples;

		static string Describe(ICallTreeNode node)
		{
			string name = node.Info.FunctionName ?? string.Format("0x{0:x}", node.Info.Address);
			if (node.Type == CallTreeNodeType.Line && node.Info.SourceFile != null)
				name = System.IO.Path.GetFileName(node.Info.SourceFile) + ":" + (node.Info.LineNumber + 1);
			return string.Format("{0}  [samples: {1} incl., {2} excl.; time: {3} incl., {4} excl.]", name, node.InclusiveSamples, node.ExclusiveSamples, node.InclusiveTime, node.ExclusiveTime);
		}
	}
}
