/*
 * Keeps every event read from a trace iterator in memory and exposes a filtered view of them that
 * is rebuilt only when needed. UpdateCollection drains the iterator forward into the full list.
 * Changes to the source data, the favorites flag, the text filter or the scope controller go
 * through InvalidateFilter, which drops the cached view and raises a change of Events. The next
 * read of Events rebuilds the view with ApplyFilter and takes an array snapshot of it. A trailing
 * pseudo event from the optional provider goes after the real events and is replaced in place when
 * the provider reports it cleared.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.WPF.FilesAndLists;
using Dravidor.GUI.Portable.Filters;
using ZalmeZa.FileFormats.TraceFiles;
#endregion

namespace GardaTec.Debugging.Tracing
{
	public class CachingTraceEventReader : ObservableBase, IDisposable
	{
		/// <summary>
		/// Rebuilds the filtered list only after an invalidation and returns an array copy, so
		/// callers hold a snapshot. The copy is reset whenever the list is edited in place, so the
		/// next read shows the edit.
		/// </summary>
		public IEnumerable<ITraceEvent> Events
		{
			get
			{
				if (_FilteredEvents == null)
					_FilteredEvents = ApplyFilter();
				return _FilteredEventsIncludingTrailingEvent ?? (_FilteredEventsIncludingTrailingEvent = _FilteredEvents?.ToArray());
			}
		}
		public AdvancedFilterController FilterController { get; }

		private TraceEventScopeController _ScopeController;
		public TraceEventScopeController ScopeController
		{
			get
			{
				return _ScopeController;
			}
			set
			{
				// Assigning the same instance again does not trigger a rebuild. Otherwise the
				// handler moves from the old controller to the new one, so only the current
				// controller can invalidate the filter.
				if (ReferenceEquals(_ScopeController, value))
					return;
				if (_ScopeController != null)
					_ScopeController.FilterChanged -= ScopeController_FilterChanged;
				_ScopeController = value;
				if (_ScopeController != null)
					_ScopeController.FilterChanged += ScopeController_FilterChanged;
				InvalidateFilter();
			}
		}

		private void ScopeController_FilterChanged(object sender, EventArgs e)
		{
			InvalidateFilter();
		}

		/// <summary>
		/// _AllEvents only grows. A null _FilteredEvents marks the view as stale, and the array
		/// field caches the copy that Events hands out.
		/// </summary>
		private readonly List<ITraceEvent> _AllEvents = new List<ITraceEvent>();
		private List<ITraceEvent> _FilteredEvents;
		private ITraceEvent[] _FilteredEventsIncludingTrailingEvent;
		private bool _IsEmpty = true;
		readonly TraceEventIterator _Iterator;
		readonly ISelectedEventPreserver _Preserver;
		readonly PseudoEventProvider _PseudoEventProvider;
		public CachingTraceEventReader(TraceEventIterator iterator, ISelectedEventPreserver preserver = null, PseudoEventProvider pseudoEventProvider = null)
		{
			_Iterator = iterator;
			_Preserver = preserver;
			_PseudoEventProvider = pseudoEventProvider;
			// The filter controller is handed InvalidateFilter as its callback, and ApplyFilter
			// reads ParsedFilter from it.
			FilterController = new AdvancedFilterController(InvalidateFilter, null);
			if (_PseudoEventProvider != null)
				_PseudoEventProvider.PseudoEventCleared += Provider_TrailingPseudoEventChanged;
			// Loads whatever the iterator can already supply, so IsEmpty turns false right away if
			// at least one event arrives.
			UpdateCollection();
		}

		private void Provider_TrailingPseudoEventChanged(object sender, EventArgs e)
		{
			// With no cached list there is nothing to patch, because the next Events read rebuilds
			// it with the current pseudo event.
			if (_FilteredEvents == null)
				OnPropertyChanged(nameof(Events));
			else
			{
				// Only a trailing TrailingPseudoEvent is removed, so real events at the end stay.
				// The new pseudo event, if any, is then linked to the last shown event and
				// appended, matching the order ApplyFilter produces.
				if (_FilteredEvents.Count > 0 && _FilteredEvents[_FilteredEvents.Count - 1] is TrailingPseudoEvent)
				{
					_FilteredEvents.RemoveAt(_FilteredEvents.Count - 1);
					_FilteredEventsIncludingTrailingEvent = null;
				}
				var pe = _PseudoEventProvider?.PseudoEvent;
				if (pe != null)
				{
					var state = pe.PresenterState;
					if (state != null)
						state.PreviousShownEvent = _FilteredEvents.LastOrDefault();
					_FilteredEvents.Add(pe);
					_FilteredEventsIncludingTrailingEvent = null;
				}
				OnPropertyChanged(nameof(Events));
			}
		}

		public bool ShowFavoritesOnly
		{
			get => _ShowFavoritesOnly;
			set
			{
				if (_ShowFavoritesOnly == value)
					return;
				_ShowFavoritesOnly = value;
				OnPropertyChanged(nameof(ShowFavoritesOnly));
				InvalidateFilter();
			}
		}

		public void InvalidateFilter()
		{
			// The list views rebind to the new list; the preserver selects the same event again.
			using (_Preserver?.BeginUpdateScope())
			{
				_FilteredEvents = null;
				_FilteredEventsIncludingTrailingEvent = null;
				OnPropertyChanged(nameof(Events));
			}
		}

		private List<ITraceEvent> ApplyFilter()
		{
			// Captured before filtering and passed to the statistics along with the shown count.
			var previousBatchCount = _Iterator.TotalCount;
			var newEvents = new List<ITraceEvent>();
			var filter = FilterController.ParsedFilter;
			ITraceEvent previousEvent = null;
			var activeScope = ScopeController?.SelectedScope;
			// Levels 0 and 1 turn the level check off. For example, with level 3 selected, an
			// event whose level name parses as 2 is dropped, while one whose name is not numeric
			// is kept.
			int activeLevel = ScopeController?.SelectedLevel?.Level ?? 0;

			// Passed as null to every IsEventIncluded call.
			TraceEventScopeController.ScopeItem reference = null;
			foreach(var evt in _AllEvents)
			{
				// Events whose logical tracepoint asks to hide them are skipped before any other
				// test. A missing tracepoint counts as not hidden.
				if (evt.Tracepoint?.LogicalTracepoint?.ShouldHideEvents ?? false)
					continue;

				// Only an explicit false excludes an event. With no scope the result is null and
				// the event passes.
				if (activeScope?.IsEventIncluded(evt, reference) == false)
					continue;

				if (activeLevel > 1 && int.TryParse(evt.Tracepoint?.LogicalTracepoint?.LevelString?.Name, out var level) && level < activeLevel)
					continue;

				if (MatchesFilter(evt, filter))
				{
					// Each shown event records the event shown just before it, so the chain runs
					// over the filtered list, not the full one.
					if (evt.PresenterState != null)
						evt.PresenterState.PreviousShownEvent = previousEvent;
					newEvents.Add(evt);
					previousEvent = evt;
				}
			}
			var pe = _PseudoEventProvider?.PseudoEvent;
			if (pe != null)
			{
				if (pe.PresenterState != null)
					pe.PresenterState.PreviousShownEvent = previousEvent;
				newEvents.Add(pe);
			}

			// The shown count includes the pseudo event, and the last argument says whether one
			// was appended.
			ScopeController?.PublishFilterStatistics(newEvents.Count, previousBatchCount, pe != null);

			return newEvents;
		}

		private bool MatchesFilter(ITraceEvent e, AdvancedFilterControllerBase.IAdvancedFilter filter)
		{
			if (e == null)
				return false;
			// An event with no UserFriendlyName never matches a non-null filter.
			if (ShowFavoritesOnly && !e.IsFavorite)
				return false;
			if (filter != null && (e.UserFriendlyName == null || !filter.MatchesString(e.UserFriendlyName)))
				return false;
			return true;
		}

		public bool IsEmpty
		{
			get => _IsEmpty;
			private set
			{
				_IsEmpty = value;
				OnPropertyChanged(nameof(IsEmpty));
			}
		}

		public bool UpdateCollection()
		{
			bool updated = false;
			for (; ; )
			{
				// Steps forward until the iterator returns null, appending each event it returns.
				var evt = _Iterator.Step(NavigationDirection.Forward);
				if (evt == null)
					break;
				_AllEvents.Add(evt);
				updated = true;
			}

			if (updated)
			{
				InvalidateFilter();
				// IsEmpty only ever moves from true to false here.
				if (IsEmpty)
					IsEmpty = false;
				return true;
			}

			return false;
		}

		public void ImportState(CachingTraceEventReader anotherReader)
		{
			if (anotherReader == null)
				return;
			// Only the favorites flag is copied, and the setter invalidates the filter only if the
			// value differs.
			ShowFavoritesOnly = anotherReader.ShowFavoritesOnly;
		}

		bool _ShowFavoritesOnly;

		public void Dispose()
		{
			if (_PseudoEventProvider != null)
				_PseudoEventProvider.PseudoEventCleared -= Provider_TrailingPseudoEventChanged;
			// Assigning null through the setter unsubscribes from the scope controller's
			// FilterChanged event.
			ScopeController = null;
		}
	}
}
