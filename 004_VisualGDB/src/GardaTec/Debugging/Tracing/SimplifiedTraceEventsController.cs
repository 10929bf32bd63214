/*
 * Keeps the event list and the current event selection for a simplified trace view, and keeps them
 * in step with a session's navigator. A caching reader built from a session event iterator
 * supplies the events, unless the navigator has a fixed event list attached, in which case that
 * list and its filter take precedence. Selections flow both ways: local ones go out to the
 * navigator and may open the trace data window, and navigator changes with other reasons are
 * mirrored back in. SetSession hooks the navigator, and replacing the reader disposes the previous
 * one and notifies bindings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.FileFormats.TraceFiles;
using ZalmeZa.Debugging.Tracing;
using System.ComponentModel;
using Dravidor.GUI.Portable.Filters;
using IFilterController = Dravidor.GUI.WPF.SmartTextEditors.IFilterController;
using VisualGDB.Backend.Subsystems;
using MeldeTia.Tools;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;

namespace GardaTec.Debugging.Tracing
{
	public class SimplifiedTraceEventsController : ObservableBase, ISelectedEventPreserver
	{
		CachingTraceEventReader _TraceEvents;
		readonly PseudoEventProvider _PseudoEventProvider;

		public SimplifiedTraceEventsController(PseudoEventProvider pseudoEventProvider = null)
		{
			_PseudoEventProvider = pseudoEventProvider;
			ScopeController = new TraceEventScopeController(this);
		}

		public TraceEventScopeController ScopeController { get; }

		public CachingTraceEventReader TraceEvents
		{
			get => _TraceEvents;
			// Order matters here: the new reader imports state from the old one before the old one
			// is disposed, and the handler moves over so that only the current reader can raise
			// EventList changes.
			set
			{
				if (_TraceEvents == value)
					return;

				if (_TraceEvents != null)
					_TraceEvents.PropertyChanged -= TraceEvents_PropertyChanged;

				value?.ImportState(_TraceEvents);
				_TraceEvents?.Dispose();

				_TraceEvents = value;

				if (_TraceEvents != null)
					_TraceEvents.PropertyChanged += TraceEvents_PropertyChanged;
				OnPropertyChanged(nameof(EmptyHint));
				OnPropertyChanged(nameof(EventList));
				OnPropertyChanged(nameof(TraceEvents));
			}
		}

		void TraceEvents_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(CachingTraceEventReader.Events))
				OnPropertyChanged(nameof(EventList));
		}

		IFixedEventListWithFilters FixedEventList => _Session?.Navigator?.AttachedEventList as IFixedEventListWithFilters;

		/// <summary>
		/// A fixed list attached to the navigator wins over the caching reader; if both are null,
		/// the list is null.
		/// </summary>
		public IEnumerable<ITraceEvent> EventList => FixedEventList?.Events ?? TraceEvents?.Events;
		public IFilterController Filter => FixedEventList?.Filter ?? TraceEvents?.FilterController;
		public string AttachedEventListText => _Session?.Navigator?.AttachedEventList?.Name;

		public ITraceEvent SelectedEvent
		{
			get => _SelectedEvent;
			set => SetSelectedEvent(value, EventSelectionReason.UserSelection);
		}

		public event EventHandler<SelectedEventChangedEventArgs> SelectedEventChanged;

		private void DoSetSelectedEvent(ITraceEvent evt, EventSelectionReason reason)
		{
			_SelectedEvent = evt;
			OnPropertyChanged(nameof(SelectedEvent));
			SelectedEventChanged?.Invoke(this, new SelectedEventChangedEventArgs(evt, reason));
		}

		/// <summary>
		/// With pulseNull, a null selection is announced first, so listeners see a change even when
		/// evt is already selected. The last non-null event is kept for ApplyView's nearest search,
		/// and every reason except the two listed opens the event data view for a non-null event.
		/// </summary>
		public void SetSelectedEvent(ITraceEvent evt, EventSelectionReason reason, bool pulseNull = false)
		{
			if (pulseNull)
			{
				_SelectedEvent = null;
				OnPropertyChanged(nameof(SelectedEvent));
			}

			DoSetSelectedEvent(evt, reason);
			_LastKnownSelectedEvent = evt ?? _LastKnownSelectedEvent;
			_Session?.Navigator?.SetSelectedEvents(reason, TraceEvents?.IsEmpty == true, new ITraceEvent[] { evt });

			switch (reason)
			{
				case EventSelectionReason.OtherTracepointCommand:
				case EventSelectionReason.OtherSelectedParametersChanged:
					break;
				default:
					if (evt != null)
						_Session?.GUIHost?.DisplayView(new ShowTraceDataWindowEventArgs(TracepointDataView.EventData));
					break;
			}
		}

		/// <summary>
		/// UserSelection changes are skipped here; other reasons update the local selection through
		/// DoSetSelectedEvent, which does not call back into the navigator.
		/// </summary>
		void Navigator_SelectedEventsChanged(object sender, NavigatorSelectionEventArgs e)
		{
			if (e.Reason != EventSelectionReason.UserSelection)
				DoSetSelectedEvent(e.Event, e.Reason);
		}


		public string EmptyHint
		{
			get
			{
				var sel = _TraceEvents;
				if (sel == null)
					return "Please select one or more tracepoints to view their events.";

				if (sel.IsEmpty)
					return "The selected tracepoints have not reported any events";

				return null;
			}
		}

		protected ISimplifiedTraceViewingSession _Session;
		private ITraceEvent _SelectedEvent;
		private ITraceEvent _LastKnownSelectedEvent;

		public ISimplifiedTraceViewingSession Session => _Session;

		/// <summary>
		/// Moves the event subscriptions from the old navigator to the new one and clears the
		/// reader through OnSessionChanged. It then raises the attached-list notifications by hand,
		/// because the new navigator's list may differ.
		/// </summary>
		public void SetSession(ISimplifiedTraceViewingSession session)
		{
			if(_Session?.Navigator!=null)
			{
				_Session.Navigator.SelectedEventsChanged -= Navigator_SelectedEventsChanged;
				_Session.Navigator.AttachedEventListChanged -= Navigator_AttachedEventListChanged;
			}

			_Session = session;
			if(_Session?.Navigator!=null)
			{
				_Session.Navigator.SelectedEventsChanged += Navigator_SelectedEventsChanged;
				_Session.Navigator.AttachedEventListChanged += Navigator_AttachedEventListChanged;
			}

			OnSessionChanged();
			Navigator_AttachedEventListChanged(null, null);
		}

		public event EventHandler SessionChanged;

		protected virtual void OnSessionChanged()
		{
			TraceEvents = null;
			SessionChanged?.Invoke(this, EventArgs.Empty);
		}

		private void Navigator_AttachedEventListChanged(object sender, EventArgs e)
		{
			OnAttachedEventListChanged();
		}

		protected virtual void OnAttachedEventListChanged()
		{
			OnPropertyChanged(nameof(EventList));
			OnPropertyChanged(nameof(AttachedEventListText));
			OnPropertyChanged(nameof(Filter));
		}

		public void Refresh()
		{
			// This runs only when UpdateCollection reports a change. If nothing is selected, the
			// newest event is auto-selected unless the session, as an IEventSelectionFilter,
			// returns false; a session that is not a filter always allows it.
			if (TraceEvents?.UpdateCollection() == true)
			{
				OnPropertyChanged(nameof(EmptyHint));
				if (_SelectedEvent == null)
				{
					var newLastEvent = TraceEvents?.Events?.LastOrDefault();
					if (newLastEvent != null)
					{
						if (((Session as IEventSelectionFilter)?.WasLastTracepointExecutionOffscreen(newLastEvent)) != false)
							SetSelectedEvent(newLastEvent, EventSelectionReason.TraceEventAdded);
					}
				}
			}
		}

		public void EventsSelected(ITraceEvent[] events)
		{
			_Session?.Navigator?.SetSelectedEvents(EventSelectionReason.UserSelection, TraceEvents?.IsEmpty == true, events);
		}

		public void EventsDoubleClicked(ITraceEvent[] events)
		{
			var location = events?.FirstOrDefault()?.Tracepoint?.SourceLocation;
			if (location.GetValueOrDefault().IsValid)
				Session?.GUIHost?.GoToLocation(location.Value, GoToLocationMode.UserNavigation);
		}

		public void ApplyView(ShowTracepointsWindowEventArgs args)
		{
			ITraceEvent evtToSelect = null;
			if (args.RequestedEvent == RequestedEventIndex.First)
				evtToSelect = TraceEvents?.Events?.FirstOrDefault();
			else if (args.RequestedEvent == RequestedEventIndex.Last)
				evtToSelect = TraceEvents?.Events?.LastOrDefault();
			else if (args.RequestedEvent == RequestedEventIndex.NearestExceptInjected || args.RequestedEvent == RequestedEventIndex.NearestIncludingInjected)
			{
				// Example: with a last known serial of 10 and events 3, 7 and 12, the search picks
				// 12, the first at or after 10; with only 3 and 7, the fallback picks 7. With no
				// earlier selection, the serial is -1 and the last event is taken.
				var lastSerial = _LastKnownSelectedEvent?.SerialNumber ?? -1;
				if (lastSerial < 0)
					evtToSelect = TraceEvents?.Events?.LastOrDefault();
				else
				{
					ITraceEvent lastEvent = null;
					foreach (var e in (TraceEvents?.Events).EnsureNotNull())
					{
						if (e.IsInjected && args.RequestedEvent == RequestedEventIndex.NearestExceptInjected)
							continue;

						if (e.SerialNumber < lastSerial)
							lastEvent = e;
						else if (e.SerialNumber >= lastSerial)
						{
							evtToSelect = e;
							break;
						}
					}

					if (evtToSelect == null)
						evtToSelect = lastEvent;
				}
			}

			if (evtToSelect != null)
				SetSelectedEvent(evtToSelect, args.EventSelectionReason);
		}

		public void EnsureEventListIsAvailable()
		{
			var session = Session;
			if (session != null && TraceEvents == null)
			{
				UpdateEventList(session.IterateAllEvents());
			}
		}

		/// <summary>
		/// A null iterator just clears the list. Otherwise a new reader shares this controller's
		/// scope controller, and the setter disposes the old reader.
		/// </summary>
		public void UpdateEventList(TraceEventIterator iterator)
		{
			if (iterator == null)
			{
				TraceEvents = null;
				return;
			}

			TraceEvents = new CachingTraceEventReader(iterator, this, _PseudoEventProvider)
			{
				ScopeController = this.ScopeController
			};
		}

		IDisposable ISelectedEventPreserver.BeginUpdateScope()
		{
			// Records the selected event's serial number, or returns null if there is none, so
			// that disposing the scope reselects the event with that serial in the updated list.
			// The OtherSelectedParametersChanged reason keeps the data window from opening.
			var num = SelectedEvent?.SerialNumber ?? -1;
			if (num < 0)
				return null;

			return new ActionDisposable(delegate
				{
					var evt = TraceEvents?.Events?.FirstOrDefault(e => e.SerialNumber == num);
					if (evt != null)
						SetSelectedEvent(evt, EventSelectionReason.OtherSelectedParametersChanged);
				});
		}
	}
}
