/*
 * Keeps the scope list and tracepoint level that choose which trace events are shown, and the
 * summary text for the current filter. Each scope starts at an event serial number and ends where
 * the next scope in the list starts. Changing the selected scope or level raises a property change
 * and then FilterChanged, so listeners can filter the events again. Reset restores the single
 * scope that starts at zero; CreateScopeItem adds a scope after the newest event and selects it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.FileFormats.TraceFiles;

namespace GardaTec.Debugging.Tracing
{
    public class TraceEventScopeController : ObservableBase
    {
        public class ScopeItem
        {
            public int FirstEvent;

            public ScopeItem(int firstEvent) { FirstEvent = firstEvent; }

            /// <summary>
            /// Includes serials in the range from FirstEvent up to, but not including,
            /// nextScope.FirstEvent; a null nextScope leaves the range open. With FirstEvent 10 and
            /// next 20, serial 19 is included and 20 is not.
            /// </summary>
            public bool IsEventIncluded(ITraceEvent evt, ScopeItem nextScope)
            {
                if(evt == null)
        	        return false;

                if (evt.SerialNumber < FirstEvent)
                    return false;

                if (nextScope != null && evt.SerialNumber >= nextScope.FirstEvent)
                    return false;

                return true;
            }

            public override string ToString()
            {
                if (FirstEvent <= 0)
                    return "All Events";

                return string.Format("Events after #{0}", FirstEvent);
            }
        }

        private readonly List<ScopeItem> _Scopes = new List<ScopeItem> ();
        private readonly SimplifiedTraceEventsController _EventsController;
        private ScopeItem _SelectedScope;
        private TracepointLevelWrapper _SelectedLevel;
        private string _FilterSummary;

        public event EventHandler FilterChanged;

        /// <summary>
        /// Seven wrappers, for levels 1 through 7.
        /// </summary>
        public TracepointLevelWrapper[] SuggestedLevels { get; } = Enumerable.Range(1, 7).Select(i => new TracepointLevelWrapper(i)).ToArray();

        public TraceEventScopeController(SimplifiedTraceEventsController eventsController)
        {
            _EventsController = eventsController;
            _Scopes.Add(new ScopeItem(0));
            // SelectedLevel stays null until Reset sets it to level 1.
            _SelectedScope = _Scopes[0];
        }

        public ScopeItem[] Scopes
        {
            get { return _Scopes.ToArray(); }
        }

        public ScopeItem SelectedScope
        {
            get => _SelectedScope;
            set
            {
                if (_SelectedScope == value)
                    return;

                _SelectedScope = value;
                OnPropertyChanged(nameof(SelectedScope));
                FilterChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public TracepointLevelWrapper SelectedLevel
        {
            get => _SelectedLevel;
            set
            {
                if (_SelectedLevel == value)
                    return;

                _SelectedLevel = value;
                OnPropertyChanged(nameof(SelectedLevel));
                FilterChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void CreateScopeItem()
        {
            // If the last event is serial 41, the new scope starts at 42. With no events it starts
            // at 0 and shows as "All Events".
            var newScope = new ScopeItem((_EventsController.TraceEvents?.Events?.LastOrDefault()?.SerialNumber ?? -1) + 1);
            _Scopes.Add(newScope);
            SelectedScope = newScope;
            OnPropertyChanged(nameof(Scopes));
        }

        public void Reset()
        {
            _Scopes.Clear();
            _Scopes.Add(new ScopeItem(0));
            OnPropertyChanged(nameof(Scopes));
            // The Scopes notification is raised before the selection is set again.
            SelectedScope = _Scopes[0];
            SelectedLevel = SuggestedLevels?.FirstOrDefault();
        }

        public string FilterSummary
        {
            get => _FilterSummary;
            private set
            {
                _FilterSummary = value;
                OnPropertyChanged(nameof(FilterSummary));
            }
        }

        public void PublishFilterStatistics(int filteredCount, int totalEventCount, bool hasInjectedEvent)
        {
            // The injected event is counted in the total. For example, 5 filtered out of 9 with an
            // injected event gives "5/10 events".
            if (hasInjectedEvent)
                totalEventCount++;

            string suffix = KeyValueSplitter.FormatCount(filteredCount, "event", KeyValueSplitter.LocalizationKey.Plural);

            // A scope that starts after zero always shows "Last" and the count, even when every
            // event passes the filter.
            if (_SelectedScope?.FirstEvent > 0)
                FilterSummary = "Last " + suffix;
            else if (filteredCount < totalEventCount)
                FilterSummary = string.Format("{0}/{1} events", filteredCount, totalEventCount);
            else
                FilterSummary = suffix;
        }
    }
}
