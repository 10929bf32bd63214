/*
 * Exposes an IList as an IVirtualItemsSource in which every position is a plain index. Iterators
 * wrap a fixed index, and trackers keep an index current across collection changes. When the list
 * raises CollectionChanged or is replaced, Generation increments, each registered tracker
 * recomputes its index, the active tracking set is updated, and a CollectionChanged event goes out
 * through HandleEvent. A TrackingSet keeps selected items plus an anchor tracker for range
 * selection, and each adapter has at most one active set. OnLayoutCompleted converts layout
 * measurements into a scroll bar model counted in items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Dravidor.GUI.Portable.Controls.HyperGrid
{
	public abstract class VirtualItemsSourceEventArgs : EventArgs
	{
		protected VirtualItemsSourceEventArgs() { }
		public class CollectionChanged : VirtualItemsSourceEventArgs
		{
		}

		/// <summary>
		/// A consumer calls CreateItemTracker to keep following the requested item through later
		/// collection changes.
		/// </summary>
		public abstract class ItemSelectionRequested : VirtualItemsSourceEventArgs
		{
			public readonly object Item;
			public abstract ITrackedVirtualItemReference CreateItemTracker();
			protected ItemSelectionRequested(object item)
			{
				Item = item;
			}
		}
	}

	public struct VirtualListScrollBarModel
	{
		public readonly double Value, MaxValue, ViewportSize;
		public readonly bool IsInProgress;
		public readonly bool NeedsBar;

		public VirtualListScrollBarModel(double value, double maxValue, double viewportSize, bool isInProgress, bool needsBar)
		{
			Value = value;
			MaxValue = maxValue;
			ViewportSize = viewportSize;
			IsInProgress = isInProgress;
			NeedsBar = needsBar;
		}
	}

	/// <summary>
	/// Filled in by layout. OnLayoutCompleted derives the first visible index from the two walkers
	/// and the average item height from total height divided by count.
	/// </summary>
	[ReadAccess]
	public struct LayoutCompletedSummary
	{
		public readonly ITemporaryVirtualItemWalker FirstVisibleItem, LastVisibleItem;
		public readonly int VisibleItemCount;
		public readonly double TotalVisibleItemHeight;
		public readonly double ViewportHeight;

		public LayoutCompletedSummary(ITemporaryVirtualItemWalker firstVisibleItem, ITemporaryVirtualItemWalker lastVisibleItem, int visibleItemCount, double totalVisibleItemHeight, double viewportHeight)
		{
			FirstVisibleItem = firstVisibleItem;
			LastVisibleItem = lastVisibleItem;
			VisibleItemCount = visibleItemCount;
			TotalVisibleItemHeight = totalVisibleItemHeight;
			ViewportHeight = viewportHeight;
		}
	}

	/// <summary>
	/// WalkItems maps FromEdge to the first or last index and FromScrollBar to a rounded index.
	/// </summary>
	public abstract class VirtualItemPosition
	{
		protected VirtualItemPosition() { }
		public sealed class FromEdge : VirtualItemPosition
		{
			public readonly VirtualItemEdge Edge;

			public FromEdge(VirtualItemEdge edge)
			{
				Edge = edge;
			}
		}

		public sealed class FromScrollBar : VirtualItemPosition
		{
			public readonly double Value;

			public FromScrollBar(double value)
			{
				Value = value;
			}
		}
	}



	public class VirtualItemsSourceAdapter : IVirtualItemsSource
	{
		IList _InnerCollection;
		/// <summary>
		/// Incremented on every change or replacement of the underlying list.
		/// </summary>
		public int Generation { get; private set; }

		/// <summary>
		/// Filled by the TrackerBase constructor and emptied only through Dispose, so each tracker
		/// keeps receiving index updates until it is disposed.
		/// </summary>
		readonly HashSet<TrackerBase> _ActiveTrackers = new HashSet<TrackerBase>();
		/// <summary>
		/// Set by the most recently created TrackingSet. A set's Dispose clears it only if that set
		/// is still the current one.
		/// </summary>
		TrackingSet _ActiveTrackedSet;

		class ItemSelectionRequestedImpl : VirtualItemsSourceEventArgs.ItemSelectionRequested
		{
			readonly VirtualItemsSourceAdapter _Parent;
			readonly int _Index;

			public ItemSelectionRequestedImpl(VirtualItemsSourceAdapter parent, object item, int index) : base(item)
			{
				_Parent = parent;
				_Index = index;
			}

			/// <summary>
			/// Follows the item itself, so the requested selection survives inserts and removals.
			/// The starting index is -1 if the item was not in the list.
			/// </summary>
			public override ITrackedVirtualItemReference CreateItemTracker() => new ItemFindingTracker(_Parent, Item, _Index, "SelectionRequest");
		}

		abstract class TrackerBase : ITrackedVirtualItemReference
		{
			protected readonly VirtualItemsSourceAdapter _Parent;
			protected int _Index;
			protected readonly string _Hint;

			public abstract void UpdateIndex();

			protected TrackerBase(VirtualItemsSourceAdapter parent, int index, string hint)
			{
				_Parent = parent;
				_Index = index;
				_Hint = hint;
				_Parent._ActiveTrackers.Add(this);
			}

			public int CurrentIndex => _Index;

			public void Dispose()
			{
				_Parent._ActiveTrackers.Remove(this);
			}

			public ITemporaryVirtualItemWalker GetCurrentReference()
			{
				// A stale or -1 index yields null instead of an out-of-range access.
				if (_Index < 0 || _Index >= _Parent._InnerCollection.Count)
					return null;
				return new Iterator(_Parent, _Index);
			}

			public override string ToString()
			{
				if (!string.IsNullOrEmpty(_Hint))
					return base.ToString() + " (" + _Hint + ")";
				return base.ToString();
			}
		}

		class ItemFindingTracker : TrackerBase
		{
			readonly object _TrackedItem;

			public ItemFindingTracker(VirtualItemsSourceAdapter parent, object item, int index, string hint) : base(parent, index, hint)
			{
				_TrackedItem = item;
			}


			/// <summary>
			/// Recomputes the index by IndexOf. For example, tracking b at 1 in [a, b, c] becomes 2
			/// after x is inserted at 0, and -1 if b is removed. A null item keeps its old index.
			/// </summary>
			public override void UpdateIndex()
			{
				if (_TrackedItem == null)
					return;

				_Index = _Parent._InnerCollection.IndexOf(_TrackedItem);
			}
		}

		class IndexPreservingTracker : TrackerBase
		{
			public IndexPreservingTracker(VirtualItemsSourceAdapter parent, int index, string hint) : base(parent, index, hint)
			{
			}

			/// <summary>
			/// Keeps the numeric position, clamped to the last index. For example, 5 becomes 2 when
			/// the list shrinks to three items, and -1 when it empties. Inserts before the position
			/// do not move it.
			/// </summary>
			public override void UpdateIndex()
			{
				_Index = Math.Min(_Index, _Parent._InnerCollection.Count - 1);
			}

		}

		public VirtualItemsSourceAdapter(IList collection)
		{
			_InnerCollection = collection;
			if (collection is System.Collections.Specialized.INotifyCollectionChanged observable)
				observable.CollectionChanged += OnCollectionChanged;
		}



		/// <summary>
		/// Out-of-range indexes give null, which cannot be told apart from a null element.
		/// </summary>
		object TryGet(int index) => (index >= 0 && index < _InnerCollection.Count) ? _InnerCollection[index] : null;

		private void OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			HandleInnerCollectionChanged();
		}

		/// <summary>
		/// Trackers are updated before the tracking set and the event, so handlers already see
		/// current indices.
		/// </summary>
		private void HandleInnerCollectionChanged()
		{
			Generation++;
			foreach (var l in _ActiveTrackers)
				l.UpdateIndex();
			_ActiveTrackedSet?.Update();
			HandleEvent?.Invoke(this, new VirtualItemsSourceEventArgs.CollectionChanged());
		}

		/// <summary>
		/// Null is ignored. An item not in the list still raises the event, with index -1.
		/// </summary>
		public void RequestNewItemSelection(object item)
		{
			if (item == null)
				return;
			int index = _InnerCollection.IndexOf(item);
			HandleEvent?.Invoke(this, new ItemSelectionRequestedImpl(this, item, index));
		}

		/// <summary>
		/// A null position means the start. Math.Round rounds midpoints to even, so 2.5 gives 2 and
		/// 3.5 gives 4. An empty list, an out-of-range index or an unknown position type returns
		/// null.
		/// </summary>
		public ITemporaryVirtualItemWalker WalkItems(VirtualItemPosition position)
		{
			int wantedIndex = -1;
			if (position == null)
				position = new VirtualItemPosition.FromEdge(VirtualItemEdge.Start);

			if (position is VirtualItemPosition.FromEdge fromEdge)
			{
				if (fromEdge.Edge == VirtualItemEdge.Start)
					wantedIndex = 0;
				else
					wantedIndex = _InnerCollection.Count - 1;
			}
			else if (position is VirtualItemPosition.FromScrollBar ofScrollBar)
				wantedIndex = (int)Math.Round(ofScrollBar.Value);
			if (wantedIndex >= 0 && wantedIndex < _InnerCollection.Count)
				return new Iterator(this, wantedIndex);
			return null;
		}

		public event ArgsEventHandler<IVirtualItemsSource, VirtualItemsSourceEventArgs> HandleEvent;

		/// <summary>
		/// For example, 100 items with 10 visible totalling 200 px in a 190 px viewport gives 20 px
		/// per item and floor(9.5) = 9 visible. The result is Value = first visible index, MaxValue
		/// = 91, ViewportSize = 9 and a bar. Reverse layout, an empty list or no visible items give
		/// a zero model with no bar, which also avoids dividing by zero.
		/// </summary>
		public VirtualListScrollBarModel OnLayoutCompleted(bool isReverse, LayoutCompletedSummary summary)
		{
			if (_InnerCollection.Count == 0 || summary.VisibleItemCount == 0 || isReverse)
				return new VirtualListScrollBarModel(0, 0, 0, false, false);

			int minVisibleIndex = Math.Min((summary.FirstVisibleItem as Iterator)?.Index ?? 0, (summary.LastVisibleItem as Iterator)?.Index ?? 0);
			int count = _InnerCollection.Count;
			double singleItemHeight = summary.TotalVisibleItemHeight / summary.VisibleItemCount;
			double visibleCount = Math.Floor(summary.ViewportHeight / singleItemHeight);
			return new VirtualListScrollBarModel(minVisibleIndex, Math.Max(0, count - visibleCount), visibleCount, false, count > visibleCount);
		}

		/// <summary>
		/// Moves the change subscription to the new list, then runs the same update path, so
		/// tracker indices are recomputed against the new list.
		/// </summary>
		internal void ReplaceCollection(IList list)
		{
			if (_InnerCollection is INotifyCollectionChanged observable)
				observable.CollectionChanged -= OnCollectionChanged;
			_InnerCollection = list;
			if (_InnerCollection is INotifyCollectionChanged observable2)
				observable2.CollectionChanged += OnCollectionChanged;
			HandleInnerCollectionChanged();
		}

		/// <summary>
		/// Items are compared by Equals/GetHashCode, so equal items at different indices count as
		/// one selection.
		/// </summary>
		class TrackingSet : ITrackedVirtualItemSet
		{
			private readonly VirtualItemsSourceAdapter _Parent;
			readonly HashSet<object> _Items = new HashSet<object>();
			private TrackerBase _StartingItem;

			public object[] AllItems => _Items.ToArray();

			public TrackingSet(VirtualItemsSourceAdapter parent, Iterator start)
			{
				_Parent = parent;
				_Parent._ActiveTrackedSet = this;
				_StartingItem = start.DoStartTracking(VirtualItemTrackingMode.KeepPosition, "TrackingSetStart");
				_Items.Add(start.Item);
			}

			/// <summary>
			/// Returns true when the item was added and false when it was removed or is null. The
			/// anchor only moves for walkers from this adapter.
			/// </summary>
			public bool ToggleItem(ITemporaryVirtualItemWalker iter, bool updateStart)
			{
				var item = iter?.Item;
				if (item == null)
					return false;
				bool result = false;
				if (!_Items.Remove(item))
				{
					_Items.Add(item);
					result = true;
				}

				if (updateStart)
				{
					if (iter is Iterator impl)
						ActionDisposable.DisposeAndReplace(ref _StartingItem, impl.DoStartTracking(VirtualItemTrackingMode.KeepPosition, "TrackingSetToggle"));
				}
				return result;
			}

			/// <summary>
			/// Adds every selectable non-null item from the anchor to the end, inclusive in either
			/// direction, and never removes any. For example, anchor 5 and end 2 add indices 2
			/// through 5. An anchor at -1 adds nothing.
			/// </summary>
			public void AddRange(ITemporaryVirtualItemWalker end, Predicate<object> isItemSelectable, bool updateStart)
			{
				if (!(end is Iterator impl))
					return;
				int minIndex = Math.Min(_StartingItem.CurrentIndex, impl.Index);
				int maxIndex = Math.Max(_StartingItem.CurrentIndex, impl.Index);
				if (minIndex < 0)
					return;

				for (int i = minIndex; i <= maxIndex; i++)
				{
					var item = _Parent.TryGet(i);
					if (item != null && isItemSelectable(item))
						_Items.Add(item);
				}
				if (updateStart)
					ActionDisposable.DisposeAndReplace(ref _StartingItem, impl.DoStartTracking(VirtualItemTrackingMode.KeepPosition, "TrackingSetRange"));
			}

			public bool ContainsItem(ITemporaryVirtualItemWalker iter) => iter?.Item != null && _Items.Contains(iter.Item);

			/// <summary>
			/// Keeps only the item currently at the anchor's index, or nothing if that index is out
			/// of range.
			/// </summary>
			public void ResetToStartOnly()
			{
				_Items.Clear();
				int idx = _StartingItem.CurrentIndex;
				var item = _Parent.TryGet(idx);
				if (item != null)
					_Items.Add(item);
			}

			public void Dispose()
			{
				_StartingItem?.Dispose();
				if (_Parent._ActiveTrackedSet == this)
					_Parent._ActiveTrackedSet = null;
			}

			public void Update()
			{
			}
		}

		/// <summary>
		/// Holds a fixed index and reads the item each time it is asked. After a change, the same
		/// iterator may return a different item or null.
		/// </summary>
		class Iterator : ITemporaryVirtualItemWalker
		{
			private readonly VirtualItemsSourceAdapter _Parent;
			private readonly int _Index;
			public int Index => _Index;
			public int Generation { get; }

			public Iterator(VirtualItemsSourceAdapter parent, int index)
			{
				_Parent = parent;
				_Index = index;
			}

			public object Item => _Parent.TryGet(_Index);
			public bool IsFirstItem => _Index == 0;

			public IVirtualItemsSource Collection => _Parent;

			/// <summary>
			/// Returns a new iterator one step away, or null past either end.
			/// </summary>
			public ITemporaryVirtualItemWalker Advance(bool forward)
			{
				int next = _Index + (forward ? 1 : -1);
				if (next < 0 || next >= _Parent._InnerCollection.Count)
					return null;

				return new Iterator(_Parent, next);
			}

			public ITrackedVirtualItemReference StartTracking(VirtualItemTrackingMode mode, string debugHint) => DoStartTracking(mode, debugHint);

			/// <summary>
			/// KeepPosition tracks an index and SameItemOrNone tracks the current item. Any other
			/// mode throws ArgumentException.
			/// </summary>
			public TrackerBase DoStartTracking(VirtualItemTrackingMode mode, string hint)
			{
				if (mode == VirtualItemTrackingMode.KeepPosition)
					return new IndexPreservingTracker(_Parent, _Index, hint);
				if (mode == VirtualItemTrackingMode.SameItemOrNone)
					return new ItemFindingTracker(_Parent, Item, _Index, hint);
				throw new ArgumentException();
			}

			/// <summary>
			/// Creating a set makes it the adapter's active set, replacing any previous one.
			/// </summary>
			public ITrackedVirtualItemSet CreateTrackingSet() => new TrackingSet(_Parent, this);
		}


	}
}
