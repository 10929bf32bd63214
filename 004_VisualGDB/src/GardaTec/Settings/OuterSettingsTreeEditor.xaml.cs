/*
 * Two-pane settings editor model: PageTree lists the collection's pages, and SettingTree shows the
 * properties of the selected page. A non-empty filter inserts a synthetic "All search results"
 * page at the top, filters both trees, and selects that page when the current page has no direct
 * matches. Clearing the filter removes the synthetic page and restores the last page selected
 * normally. Pressing Enter in the filter box selects the combined page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Services;

namespace GardaTec.Settings
{
	public partial class OuterSettingsTreeEditor
	{
		public ModelImpl Model { get; }

		public OuterSettingsTreeEditor()
		{
			Model = new ModelImpl();
			InitializeComponent();
		}

		public class ModelImpl : ObservableBase
		{
			public NodeFilterManager<ObservablePropertyPageCollection.PageNode> PageTree { get; } = new NodeFilterManager<ObservablePropertyPageCollection.PageNode>(true);
			public NodeFilterManager<ObservablePropertySheet.NodeBase> SettingTree { get; } = new NodeFilterManager<ObservablePropertySheet.NodeBase>(true);

			public ModelImpl()
			{
				PageTree.SelectionChanged += PageTree_SelectionChanged;
			}

			private void PageTree_SelectionChanged(object sender, SelectionChangedArgs<ObservablePropertyPageCollection.PageNode, SelectionInfo> e)
			{
				// Every selection change clears the flag, including the one the filter setter
				// triggers; the setter then sets it again.
				_AutoJumpedToAllMatches = false;
				// The combined page lists every node the collection exports. _NormallySelectedPage
				// is left unchanged, so clearing the filter returns to the last real page.
				if(e.CurrentValue is CombinedPageNode)
				{
					using (SettingTree.SuspendRefresh())
					{
						SettingTree.Nodes.Clear();
						if (_Collection != null)
							_Collection.ExportAllNodes(SettingTree.Nodes);
					}
				}
				else
				{
					_NormallySelectedPage = PageTree.SelectedNode;
					using (SettingTree.SuspendRefresh())
					{
						SettingTree.Nodes.Clear();
						if (e.CurrentValue?.TopLevelPropertyNodes != null)
							SettingTree.Nodes.AddRange(e.CurrentValue.TopLevelPropertyNodes);
					}
				}

				// The property selection is dropped on every page change.
				SettingTree.SelectedNode = null;
				// An empty page shows the select-page hint even when the combined page is
				// selected.
				if (SettingTree.Nodes.Count == 0)
					NoItemsHint = SelectPageHint;
				else
					NoItemsHint = null;
			}

			private const string SelectPageHint = "Please select a property page first";

			string _Title;
			public string Title
			{
				get { return _Title; }
				set { _Title = value; OnPropertyChanged(nameof(Title)); }
			}

			string _GoToLinkText = "Locate in the Files window...";
			public string GoToLinkText
			{
				get { return _GoToLinkText; }
				set { _GoToLinkText = value; OnPropertyChanged(nameof(GoToLinkText)); }
			}

			CombinedPageNode _CombinedPage;

			string _FilterText;
			public string FilterText
			{
				get
				{
					return _FilterText;
				}
				set
				{
					_FilterText = value;
					OnPropertyChanged(nameof(FilterText));

					// Without a collection the text is only stored and announced; no filtering
					// takes place.
					if (_Collection == null)
						return;

					if(!string.IsNullOrEmpty(value))
					{
						if(_CombinedPage == null)
						{
							_CombinedPage = new CombinedPageNode(_Collection);
							// Inserted at index 0 before the filters are applied, so the new page
							// is filtered along with the rest.
							PageTree.Nodes.Insert(0, _CombinedPage);
						}
					}
					else if(_CombinedPage != null)
					{
						PageTree.Nodes.Remove(_CombinedPage);
						_CombinedPage = null;
						PageTree.SelectedNode = _NormallySelectedPage;
					}
					SettingTree.Root.FilterText = value;
					var matches = _Collection?.ApplyMatchCounts(value);
					PageTree.Root.FilterText = value;

					if(_CombinedPage != null)
					{
						// Example: with filter "font" the current page has zero direct matches, so
						// the combined page is selected and the auto-jump flag is set.
						if (PageTree.SelectedNode == null || PageTree.SelectedNode.DirectMatchCount == 0)
						{
							PageTree.SelectedNode = _CombinedPage;
							// Set after the assignment above, because that assignment's selection
							// event clears the flag.
							_AutoJumpedToAllMatches = true;
						}
						else if (_AutoJumpedToAllMatches)
						{
							var oldSelection = _NormallySelectedPage;
							if (oldSelection != null && oldSelection.DirectMatchCount > 0)
								PageTree.SelectedNode = oldSelection;
						}
					}

					// The no-match message appears only while a filter is active; otherwise any
					// hint is cleared.
					if (matches == 0 && _CombinedPage != null)
						NoItemsHint = $"Could not find any properties matching '{value}'";
					else
						NoItemsHint = null;
				}
			}

			private class CombinedPageNode : ObservablePropertyPageCollection.PageNode
			{
				public CombinedPageNode(ObservablePropertyPageCollection collection) : base(collection, null, "All search results")
				{
				}

				public override FilterResult ApplyTextFilter(string text)
				{
					return FilterResult.Create(ProgressPhase.Start);
				}

				public override MeldeTia.Text.ColoredTextBlockCollection HighlightBlocks => null;
			}

			/// <summary>
			/// Starts with the select-page hint because no page is selected at first.
			/// </summary>
			string _NoItemsHint = SelectPageHint;
			public string NoItemsHint
			{
				get { return _NoItemsHint; }
				set { _NoItemsHint = value; OnPropertyChanged(nameof(NoItemsHint)); }
			}

			public StatusReport LoadStatus { get; set; }

			ObservablePropertyPageCollection _Collection;
			ObservablePropertyPageCollection.PageNode _NormallySelectedPage;
			bool _AutoJumpedToAllMatches;

			public ObservablePropertyPageCollection Collection
			{
				get
				{
					return _Collection;
				}
				set
				{
					_Collection = value;
					OnPropertyChanged(nameof(Collection));
					// Replacing the collection reloads the page list in a single refresh.
					using (PageTree.SuspendRefresh())
					{
						PageTree.Nodes.Clear();
						if(value != null)
							PageTree.Nodes.AddRange(value.TopLevelNodes);
					}
				}
			}

			internal void ShowAllResults()
			{
				// Does nothing while no filter is active, because the combined page exists only
				// then.
				if (_CombinedPage != null)
					PageTree.SelectedNode = _CombinedPage;
			}
		}

		public event EventHandler LocateItem;
		private void LocateItem_Click(object sender, RoutedEventArgs e)
		{
			LocateItem?.Invoke(this, EventArgs.Empty);
		}

		private void BasicFilterBox_KeyDown(object sender, KeyEventArgs e)
		{
			if(e.Key == Key.Return)
			{
				// Enter is routed through PortableGUIService.WrapExceptions instead of calling the
				// model directly.
				PortableGUIService.WrapExceptions(this, Model.ShowAllResults);
			}
		}
	}
}
