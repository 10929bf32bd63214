using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using VisualGDB.Backend.AdvancedAnalysis;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
    /// <summary>
    /// The rows of an advanced watch view (the PIO debugger's state machines and registers): the
    /// top-level items with their children, a visibility filter that hides rows, and a hold on row
    /// updates while many values change at once.
    /// </summary>
    public class AdvancedWatchCollection<T> where T : GridItem
    {
        public AdvancedWatchCollection(IAdvancedWatchFactory factory)
        {
            Factory = factory;
        }

        /// <summary>
        /// Makes the watches that the user adds by expression; null where only existing items are shown.
        /// </summary>
        public IAdvancedWatchFactory Factory { get; }

        public ObservableCollection<T> Items { get; } = new ObservableCollection<T>();

        public void AddExistingItems(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Items.Add(item);
                ApplyFilter(item);
            }
            OnRowsChanged();
        }

        /// <summary>
        /// The top-level items, each followed by its children (depth first).
        /// </summary>
        public IEnumerable<GridItem> AllItemsRecursively
        {
            get
            {
                var stack = new Stack<GridItem>();
                for (int i = Items.Count - 1; i >= 0; i--)
                    stack.Push(Items[i]);
                while (stack.Count > 0)
                {
                    var item = stack.Pop();
                    yield return item;
                    for (int i = item.Children.Count - 1; i >= 0; i--)
                        stack.Push(item.Children[i]);
                }
            }
        }

        Func<GridItem, ProgressPhase> _VisibilityFilter;
        /// <summary>
        /// Says for each row whether it is shown (Start) or hidden (any other phase); null shows all.
        /// </summary>
        public Func<GridItem, ProgressPhase> VisibilityFilter
        {
            get => _VisibilityFilter;
            set
            {
                _VisibilityFilter = value;
                foreach (var item in AllItemsRecursively)
                    ApplyFilter(item);
                OnRowsChanged();
            }
        }

        void ApplyFilter(GridItem item) => item.IsFilteredOut = _VisibilityFilter != null && _VisibilityFilter(item) != ProgressPhase.Start;

        int _HoldCount;
        bool _ChangedWhileHeld;

        /// <summary>
        /// RowsChanged is not raised until the returned scope is disposed (once, if anything changed).
        /// </summary>
        public IDisposable HoldRowUpdating()
        {
            _HoldCount++;
            return new ActionDisposable(() =>
            {
                if (--_HoldCount == 0 && _ChangedWhileHeld)
                {
                    _ChangedWhileHeld = false;
                    RowsChanged?.Invoke(this, EventArgs.Empty);
                }
            });
        }

        /// <summary>
        /// Tells the view that rows were added or their visibility or values changed.
        /// </summary>
        public void OnRowsChanged()
        {
            if (_HoldCount > 0)
                _ChangedWhileHeld = true;
            else
                RowsChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler RowsChanged;
    }
}
