/*
 * Keeps a filterable tree of outline nodes in step with an attached outline presenter.
 * AttachNewOutline swaps the presenter, moves the nodes-listener role and the selection
 * subscription to it, points the tree's filter source at its row table and reloads the nodes.
 * Selection is mirrored both ways. Each side passes the model as initiator and ignores events the
 * model started, so the two never echo each other. A private filter sorts each node by its diff
 * state and by a show-changed-only flag kept in the presenter's preference store.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Tools;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;

namespace GardaTec.SemanticOutline
{
	public partial class SemanticOutlinePresenter
	{
		public class ModelImpl : ObservableBase, IRowUpdateHost, SelectionInfo, UpdateReason
		{
			public NodeFilterManager<PresentableSemanticOutlineNode> Tree { get; } = new NodeFilterManager<PresentableSemanticOutlineNode>(true);

			readonly ChangedItemsFilter _ChangedItemsFilter = new ChangedItemsFilter();
			public ModelImpl()
			{
				Tree.AddFilter(_ChangedItemsFilter);
				Tree.SelectionChanged += Tree_SelectionChanged;
			}

			private void Tree_SelectionChanged(object sender, SelectionChangedArgs<PresentableSemanticOutlineNode, SelectionInfo> e)
			{
				// Ignores changes this model pushed into the tree itself, and does nothing while
				// no outline is attached.
				if (e.Initiator != this && _Outline != null)
					_Outline.SetSelectedNode(e.CurrentValue, this);
			}

			public bool ShowChangedNodesOnly
			{
				get
				{
					return _ChangedItemsFilter.ShowChangedNodesOnly;
				}
				set
				{
					_ChangedItemsFilter.ShowChangedNodesOnly = value;
					// Raised even when the setter did nothing, which happens when no preference
					// store is attached or the value is unchanged.
					OnPropertyChanged(nameof(ShowChangedNodesOnly));
				}
			}

			/// <summary>
			/// False with no outline attached; true only when the attached outline reports custom
			/// ordering.
			/// </summary>
			public bool HasChanges => _Outline?.UsesCustomOrdering == true;

			/// <summary>
			/// Null when there is no outline or the outline has no Appearance; otherwise the
			/// selected node's name, which may itself be null.
			/// </summary>
			public string NodeNameForBulkCompletion => _Outline?.Appearance == null ? null : _Outline?.SelectedNode?.Name;

			OutlinePresenter _Outline;
			public void AttachNewOutline(OutlinePresenter outline)
			{
				// Preferences are attached first, so the notification on the next line reports the
				// new store's value. A null outline detaches them, and the flag then reads false.
				_ChangedItemsFilter.AttachPreferences(outline?.optionsStore);
				OnPropertyChanged(nameof(ShowChangedNodesOnly));

				// Unhooks the previous presenter so it stops calling back into this model.
				if (_Outline != null)
				{
					_Outline.NodesListener = null;
					_Outline.SelectedNodeChanged -= Outline_SelectionChanged;
				}

				_Outline = outline;
				if (_Outline != null)
				{
					_Outline.NodesListener = this;
					_Outline.SelectedNodeChanged += Outline_SelectionChanged;
				}

				Tree.FilterSource = outline?.rowTable;
				// Reloads the nodes even when the outline is null, which leaves the tree empty.
				OnNodesChanged();
			}

			private void Outline_SelectionChanged(object sender, SelectionChangedArgs<PresentableSemanticOutlineNode, UpdateReason> e)
			{
				if (e.Initiator != this)
					Tree.SetSelectedNode(e.CurrentValue, this);
			}

			public void OnNodesChanged()
			{
				// Suspending refresh lets the clear and the refill cause a single refresh instead
				// of one per change.
				using (Tree.SuspendRefresh())
				{
					OnPropertyChanged(nameof(HasChanges));
					// Copies the freshly computed value into the filter, which keeps its own copy.
					_ChangedItemsFilter.HasChanges = HasChanges;
					Tree.Nodes.Clear();
					if (_Outline != null)
						Tree.Nodes.AddRange(_Outline.Nodes);
				}
			}

			/// <summary>
			/// Lets the outline batch row updates; refresh resumes when the caller disposes the
			/// returned handle.
			/// </summary>
			public IDisposable HoldRowUpdating() => Tree.SuspendRefresh();

			private class ChangedItemsFilter : IFilterable<PresentableSemanticOutlineNode>
			{
				public event EventHandler FilterChanged;
				public FilterResult ApplyFilterToNode(PresentableSemanticOutlineNode node)
				{
					FilterResult result;
					// This first branch is taken only when the option is on, the node's diff state
					// is Normal and the node has no changes.
					if (ShowChangedNodesOnly && node.DiffState == DiffTextKind.Normal && !node.HasChanges)
					{
						result = FilterResult.Create(ProgressPhase.Build);
					}
					else
					{
						if (node.DiffState == DiffTextKind.Normal)
							result = FilterResult.Create(ProgressPhase.Finish);
						else
							result = FilterResult.Create(ProgressPhase.Start);
						// Root nodes have a null Parent, so they never get DescendantNodesMatched
						// here.
						if (node.Parent?.DiffState == DiffTextKind.Normal)
							result.Layers |= MatchReason.DescendantNodesMatched;
					}

					// Applies to both branches above, so a DoNotRecurse node always gets
					// NodesMatched.
					if ((node.InnerNode.Flags & SemanticOutlineNodeFlags.DoNotRecurse) != 0)
						result.Layers |= MatchReason.NodesMatched;

					return result;
				}

				IWritableValueSource<SemanticOutlinePreferences> _Preferences;
				internal void AttachPreferences(IWritableValueSource<SemanticOutlinePreferences> preferences)
				{
					_Preferences = preferences;
				}

				public bool ShowAllNodes => !HasChanges || !ShowChangedNodesOnly;

				public bool ShowChangedNodesOnly
				{
					get
					{
						return _Preferences?.Current?.FilterOutUnchangedItems == true;
					}
					set
					{
						// Returns early with no store, no current value or no actual change, so
						// FilterChanged fires only when the stored flag really changes.
						if (_Preferences == null || _Preferences.Current == null || value == _Preferences.Current.FilterOutUnchangedItems)
							return;
						_Preferences.Fetch().FilterOutUnchangedItems = value;
						FilterChanged?.Invoke(this, EventArgs.Empty);
					}
				}

				public bool HasChanges { get; internal set; }
			}
		}
	}
}
