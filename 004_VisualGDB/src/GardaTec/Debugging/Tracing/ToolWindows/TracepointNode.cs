using System;
using GardaTec.Debugging.Tracing.ToolWindows.Models;
using ZalmeZa.FileFormats.TraceFiles;

namespace GardaTec.Debugging.Tracing.ToolWindows
{
	/// <summary>
	/// One tracepoint of the tracepoint list: its tag in the sources (Tracepoint) with the events
	/// that its tracepoint of the trace session recorded. The check box enables or disables the tag (its state 1 or 0);
	/// a tag whose state is an expression shows a mixed check box; the row is highlighted while the selected events belong to it.
	/// </summary>
	public class TracepointNode : TracepointNodeBase
	{
		public readonly ITagSource Tracepoint;
		int _ReportedEventCount = -1;
		bool? _HadEvents;

		public TracepointNode(CodedTracepointNodeCollection collection, TracepointNodeBase parentNode, ITagSource tracepoint)
			: base(collection, parentNode)
		{
			Tracepoint = tracepoint;
		}

		public override string Name
		{
			get => Tracepoint.Name;
			set => _Collection.Rename(new[] { new CodedTracepointNodeCollection.TracepointRenameRequest(this, value) });
		}

		public override bool HasChildren => false;

		public override bool? IsChecked
		{
			get => Tracepoint.ToNullableBool();
			set
			{
				if (value.HasValue && value != Tracepoint.ToNullableBool())
					_Collection.Modify(value.Value ? CodedTracepointNodeCollection.TracepointOperation.Enable : CodedTracepointNodeCollection.TracepointOperation.Disable, new TracepointNodeBase[] { this });
			}
		}

		public override TracepointLevelWrapper Level
		{
			get => new TracepointLevelWrapper(Tracepoint.Level);
			set
			{
				if (value == null || value.Level == Tracepoint.Level)
					return;
				Tracepoint.Level = value.Level;
				OnPropertyChanged(nameof(Level));
			}
		}

		public string LocationText => Tracepoint.Location.IsValid ? Tracepoint.Location.ToString() : null;
		public string Symbol => Tracepoint.Symbol;

		/// <summary>
		/// The events that the tracepoint recorded: those of its span in a stored trace, or those
		/// that the running session counted.
		/// </summary>
		public int EventCount
		{
			get
			{
				var attached = Tracepoint.AttachedTracepoint;
				if (attached is TraceNavigation.ITracepointSpan span)
					return span.EventCount;
				return attached?.i_2?.EventCount ?? 0;
			}
		}

		public string EventCountText => Tracepoint.AttachedTracepoint == null ? "" : EventCount.ToString();

		/// <summary>
		/// When the tracepoint last recorded an event; null without events.
		/// </summary>
		public DateTime? LastEventTime
		{
			get
			{
				var live = Tracepoint.AttachedTracepoint?.i_2;
				if (live == null || live.EventCount == 0)
					return null;
				return live.LastEventTime;
			}
		}

		public bool IsSelectedInTrace => _Collection.IsSelected(Tracepoint.AttachedTracepoint);

		/// <summary>
		/// Whether the tracepoint has events in the scope (all events when null): a span in a
		/// stored trace counts only events from the scope's first one on.
		/// </summary>
		public bool HasEventsForFilter(TraceEventScopeController.ScopeItem scope)
		{
			var attached = Tracepoint.AttachedTracepoint;
			if (attached is TraceNavigation.ITracepointSpan span)
				return span.EventCount > 0 && (scope == null || span.EndIndex >= scope.FirstEvent);
			return EventCount > 0;
		}

		/// <summary>
		/// True when HasEventsForFilter gives another answer than on the last check.
		/// </summary>
		public bool CheckForHasEventsChanged(TraceEventScopeController.ScopeItem scope)
		{
			bool hasEvents = HasEventsForFilter(scope);
			bool changed = _HadEvents.HasValue && _HadEvents != hasEvents;
			_HadEvents = hasEvents;
			return changed;
		}

		public void RaiseEventCountTextChangedIfNeeded()
		{
			int count = EventCount;
			if (count == _ReportedEventCount)
				return;
			_ReportedEventCount = count;
			OnPropertyChanged(nameof(EventCountText));
		}

		public void NotifySelectionChanged() => OnPropertyChanged(nameof(IsSelectedInTrace));

		internal void NotifyTracepointChanged()
		{
			OnPropertyChanged(nameof(Name));
			OnPropertyChanged(nameof(IsChecked));
			OnPropertyChanged(nameof(Level));
		}
	}
}
