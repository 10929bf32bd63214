using System;
using System.Collections.Generic;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.HyperGrid;

namespace Dravidor.GUI.Portable.Controls.Trees
{
	/// <summary>
	/// A list box that shows a tree as rows: each root and, under every expanded node, its
	/// children, leaving out the nodes that the tree's filters hide. The rows follow the tree each
	/// time it refreshes.
	/// </summary>
	public class HyperTreeListBox : HyperListBox
	{
		public static readonly StyledProperty<ITreeStore> TreeProperty = PortablePropertyFactory<ITreeStore>.Register<HyperTreeListBox>("Tree");

		public ITreeStore Tree
		{
			get { return TreeProperty.GetValue(this); }
			set { TreeProperty.SetValue(this, value); }
		}

		/// <summary>
		/// A column header was clicked (the views sort by that column).
		/// </summary>
		public event EventHandler<GridTreeHeaderClickedEventArgs> HeaderClicked;

		protected override void OnPropertyChanged(PortablePropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.MatchesProperty(TreeProperty))
			{
				if (e.OldValue is ITreeStore oldTree)
					oldTree.Refreshed -= OnTreeRefreshed;
				if (e.NewValue is ITreeStore newTree)
					newTree.Refreshed += OnTreeRefreshed;
				OnTreeRefreshed(this, EventArgs.Empty);
			}
		}

		void OnTreeRefreshed(object sender, EventArgs e)
		{
			var rows = new List<ITreeItem>();
			AddVisibleRows(Tree?.RootItems, rows);
			ItemsSource = rows;
		}

		static void AddVisibleRows(IEnumerable<ITreeItem> nodes, List<ITreeItem> rows)
		{
			if (nodes == null)
				return;
			foreach (var node in nodes)
			{
				// FilterMatched is set on the nodes that the filters hide.
				if (node.FilterMatched)
					continue;
				rows.Add(node);
				if (!(node is ExpandableNode expandable) || expandable.IsExpanded)
					AddVisibleRows(node.GetChildren(true), rows);
			}
		}
	}
}
