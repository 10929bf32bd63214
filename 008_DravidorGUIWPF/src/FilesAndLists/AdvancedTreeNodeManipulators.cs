/*
 * Filters a tree presenter with caller-supplied predicates over nodes typed as Ty, and can
 * optionally expand the parents of matching nodes once filtering has paused. ApplyFilter re-runs
 * the filter and then starts or stops a polling timer on the dispatcher captured at construction.
 * The timer expands the tree only after AutoExpandTimeout milliseconds pass without a new
 * refilter. The highlightable variant also hands the parsed filter to every highlightable node
 * after each refilter.
 */
using System;
using System.Linq;
using MeldeTia.Trees;
using Dravidor.GUI.Portable.Converters;
using Dravidor.GUI.WPF.TreeView;
using MeldeTia.Tools;
using System.Windows.Threading;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	public partial class TreeFilterController<Ty> : AdvancedFilterControllerBase
	{
		protected readonly LinearTreePresenterWithEvents _Tree;
		protected readonly Func<Ty, IAdvancedFilter, ProgressPhase> _Predicate1;
		protected readonly Func<Ty, ProgressPhase> _Predicate2;

		protected readonly Func<Ty, ProgressPhase> _Predicate3;
		protected readonly ProgressPhase _DefaultFilterResult = ProgressPhase.Start;
		private readonly bool _SkipFirstDelegateWithNoFilter;

		public TreeFilterController(LinearTreePresenterWithEvents tree, Func<Ty, IAdvancedFilter, ProgressPhase> predicate1, Func<Ty, ProgressPhase> predicate2 = null, bool skipFirstDelegateWithNoFilter = true, Func<Ty, ProgressPhase> predicate3 = null) : base(null)
		{
			// The dispatcher is taken from the constructing thread, so the auto-expand timer
			// created later runs on that same thread.
			_Dispatcher = Dispatcher.CurrentDispatcher;
			_Tree = tree;
			_Predicate1 = predicate1;
			_Predicate2 = predicate2;
			_Predicate3 = predicate3;
			_SkipFirstDelegateWithNoFilter = skipFirstDelegateWithNoFilter;
		}

		public int AutoExpandTimeout { get; set; }
		protected override void ApplyFilter()
		{
			base.ApplyFilter();
			Refilter();

			// With a timeout of zero or less, filtering never starts or stops the auto-expand
			// timer.
			if (AutoExpandTimeout > 0)
				if (ParsedFilter == null)
				{
					// Clearing the filter undoes any earlier auto-expansion and stops the pending
					// timer.
					ActionDisposable.DisposeAndClear(ref _AutoExpandReverser);
					if (_AutoExpandTimer != null)
					{
						_AutoExpandTimer.IsEnabled = false;
						_AutoExpandTimer = null;
					}
				}
				else
				{
					// A running timer is kept and only the timestamp moves forward, so rapid
					// typing delays expansion rather than stacking timers.
					if (_AutoExpandTimer == null)
						_AutoExpandTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.ContextIdle, AutoExpandTimer_Tick, _Dispatcher) { IsEnabled = true };
					_LastRefilteringTime = DateTime.Now;
				}
		}

		void AutoExpandTimer_Tick(object sender, EventArgs e)
		{
			if (AutoExpandTimeout == 0)
				return;
			// Ticks come every 200 ms, so with a timeout of 500 expansion happens 500 to 700 ms
			// after the last refilter.
			if ((DateTime.Now - _LastRefilteringTime).TotalMilliseconds> AutoExpandTimeout)
			{
				// Nodes whose predicate result is anything but Build count as matches, and the
				// previous reverser is passed in so the expansions accumulate under one undo
				// handle.
				if (ParsedFilter != null && _Predicate1 != null)
					_AutoExpandReverser = _Tree.ExpandParentsOfMatchingNodes(ac => _Predicate1((Ty)(object)ac, ParsedFilter) != ProgressPhase.Build, _AutoExpandReverser);
				if (_AutoExpandTimer != null)
				{
					_AutoExpandTimer.IsEnabled = false;
					_AutoExpandTimer = null;
				}
			}
		}

		public virtual void Refilter()
		{
			// The overload is chosen by which optional predicates were supplied; predicate3 is
			// used only alongside predicate2.
			if (_Predicate3 != null)
				_Tree.ApplyFilterRecursivelyEx(FilterNode1, FilterNode2, FilterNode3);
			else if (_Predicate2 != null)
				_Tree.ApplyFilterRecursivelyEx(FilterNode1, FilterNode2);
			else
				_Tree.ApplyFilterRecursivelyEx(FilterNode1, false);
		}


		public event Action<IAdvancedFilter> FilterApplied;
		protected readonly Dispatcher _Dispatcher;
		private DispatcherTimer _AutoExpandTimer;
		private DateTime _LastRefilteringTime;
		private IDisposable _AutoExpandReverser;
	}

	public class HighlightableTreeFilterController<Ty> : TreeFilterController<Ty> where Ty: HighlightableTreeNode
	{
		Type _HighlightEnum;
		int _HighlightType;
		public HighlightableTreeFilterController(LinearTreePresenterWithEvents tree, object highlightType, Func<Ty, ProgressPhase> predicate2 = null, Func<Ty, ProgressPhase> predicate3 = null)
			: base(tree,(n, f) => n.ApplyNameFilter(f), predicate2, true, predicate3)
		{
			// The enum type and its integer value are stored separately, so highlightType must be
			// non-null and convertible to Int32.
			_HighlightEnum = highlightType.GetType();
			_HighlightType = Convert.ToInt32(highlightType);
		}

		public override void Refilter()
		{
			base.Refilter();

			var filter = ParsedFilter;
			// Each node receives the current filter, which can be null, after the tree's
			// visibility has already been recomputed.
			foreach (var n in _Tree.GetAllNodesRecursively().OfType<HighlightableTreeNode>())
				n.SetLastKnownFilter(filter, _HighlightEnum, _HighlightType);
		}
	}
}
