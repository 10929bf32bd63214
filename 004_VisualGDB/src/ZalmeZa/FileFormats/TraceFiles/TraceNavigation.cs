/*
 * Lets a UI walk through a stored trace, either through every event or only through the events of
 * chosen tracepoint spans. CreateStepNavigator picks a navigator from the frame filter and the
 * start and end events. Each navigator keeps a current index and the last event it produced, and
 * does its work under the source's SyncRoot lock, or a private lock if there is none. The
 * navigators wrap raw events from ITraceSource.ReadEvent in StoredTraceEvent objects. Those
 * objects ask the source again for tracepoint, data and description on each access, and cache only
 * Info. The span navigator keeps a cursor for each span and moves to the closest candidate across
 * all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.FileFormats.TraceFiles;
using MeldeTia.Tools;
using VisualGDBExtensibility;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

public static class TraceNavigation
{
	/// <summary>
	/// Ceiling division with the result raised to at least 1. For example a=10, b=4 gives 13/4=3,
	/// and a=0, b=4 gives 3/4=0, which becomes 1.
	/// </summary>
	public static int DivideRoundUp(int a, int b) { int r = ((a + b - 1) / b); if (r == 0) r = 1; return r; }

	public interface ITraceSource
	{
		int Count { get; }
		int Generation { get; }
		RawTraceEvent ReadEvent(int index, out long dataOffset);
		byte[] ReadData(long position, int dataSize);
		IEventTimestampCalculator ReadTimestamp(int index);
		IStoredPhysicalTracepoint GetTracepoint(int id);
		int IndexInterval { get; }
		object SyncRoot { get; }
		TraceEventDescription GetEventDescription(int index, bool addIfMissing);
		TraceWriteOptions GetEventInfo(int index);
		ITracepointRenamer TracepointRenamer { get; }
		bool IsLoaded { get; }
	}

	/// <summary>
	/// A run of one tracepoint's events inside the trace, given as absolute source indices.
	/// MapToIndex turns a partition number (raw index divided by IndexInterval) into a span event
	/// from which a linear scan can start.
	/// </summary>
	public interface ITracepointSpan
	{
		int StartIndex { get; }
		int EndIndex { get; }
		int EventCount { get; }
		int MapToIndex(int index);
	}

	#region StoredTraceEvent
	/// <summary>
	/// SerialNumber returns the index its creator passed in, which the navigators set to the source
	/// index. LocalSerialNumber returns the raw event's own field.
	/// </summary>
	class StoredTraceEvent : ObservableBase, ITraceEvent, IGUIAwareTraceEvent
	{
		public readonly ITraceSource Source;
		RawTraceEvent _event;
		readonly int _localSerialNumber;
		readonly int _dataSize;
		readonly bool _isInjected;
		TraceWriteOptions? _info;
		readonly EventPresenterState _guiState = new EventPresenterState();

		public StoredTraceEvent(ITraceSource source, int localSerialNumber, RawTraceEvent evt, int dataSize, bool isInjected = false)
		{
			Source = source;
			_event = evt;
			_dataSize = dataSize;
			_isInjected = isInjected;
			_localSerialNumber = localSerialNumber;
		}

		public IStoredPhysicalTracepoint Tracepoint
		{
			get { return Source.GetTracepoint(_event.TracepointID); }
		}

		public byte[] Data
		{
			get { return Source.ReadData(_event.FileOffset, _dataSize); }
		}

		public int SerialNumber
		{
			get { return _localSerialNumber; }
		}

		public int LocalSerialNumber
		{
			get { return _event.SerialNumber; }
		}

		public int DataSize
		{
			get { return _dataSize; }
		}

		public TimeSpan ProcessingTimestamp
		{
			get { return TimeSpan.FromMilliseconds(_event.ProcessingTimestampMs); }
		}

		public bool IsInjected
		{
			get { return _isInjected; }
		}

		public bool IsFavorite
		{
			// The getter passes addIfMissing=false, so reading never creates a description entry.
			// The setter passes true and then raises a change notification.
			get { return Source.GetEventDescription(SerialNumber, false)?.IsFavorite == true; }
			set { Source.GetEventDescription(SerialNumber, true).IsFavorite = value; OnPropertyChanged("IsFavorite"); }
		}

		public string UserFriendlyName
		{
			get
			{
				// Name lookup order: the user's description, then the name built from Info, then
				// the renamer's override for the logical tracepoint.
				var name = Source.GetEventDescription(SerialNumber, false)?.Description ?? GetTracepointName() ?? Source.TracepointRenamer?.GetTracepointNameOverride(Tracepoint.LogicalTracepoint.TracepointID);
				if (name != null)
					return name;
				// Fallbacks when none of those gave a name: the last subexpression of the linked
				// expression text, otherwise the logical tracepoint's description.
				var logicalTracepoint = Tracepoint?.LogicalTracepoint;
				if (logicalTracepoint == null)
					return null;
				var expr = logicalTracepoint.LinkedExpressionInfo?.OriginalText;
				if (expr != null)
					return PathJoiner.SplitTracepointExpressionBySubexpressions(expr, true)?.LastOrDefault();
				return logicalTracepoint.Description;
			}
			set { Source.GetEventDescription(SerialNumber, true).Description = value.NullIfEmpty(); OnPropertyChanged("UserFriendlyName"); }
		}

		/// <summary>
		/// Returns null when Info has no description. Otherwise it puts the last subexpression of
		/// the linked expression in front, unless NoTracepointSubstitution is set; for example, a
		/// last subexpression "x" and description "changed" give "x: changed".
		/// </summary>
		string GetTracepointName()
		{
			var res = Info.Description;
			if (string.IsNullOrEmpty(res))
				return null;
			var expr = Tracepoint?.LogicalTracepoint?.LinkedExpressionInfo?.OriginalText;
			if (expr != null && (Info.Attributes & TraceEventAttributes.NoTracepointSubstitution) == 0)
				res = PathJoiner.SplitTracepointExpressionBySubexpressions(expr, false).LastOrDefault() + ": " + res;
			return res;
		}

		public EventPresenterState PresenterState
		{
			get { return _guiState; }
		}

		public TraceEventIcon Icon
		{
			get { return Info.Icon; }
		}

		public ulong TargetTimestamp
		{
			get { return Info.TargetTimestamp; }
		}

		/// <summary>
		/// Fetched from the source on first access and then kept in the nullable field. Icon,
		/// TargetTimestamp and RestartGeneration all read through this cache.
		/// </summary>
		public TraceWriteOptions Info
		{
			get
			{
				if (!_info.HasValue)
					_info = Source.GetEventInfo(SerialNumber);
				return _info.Value;
			}
		}

		public int RestartGeneration
		{
			get { return Info.RestartGeneration; }
		}

		public override string ToString()
		{
			return string.Format(@"#{0}", SerialNumber);
		}

		/// <summary>
		/// Compares source reference, serial number, raw event, data size and processing timestamp.
		/// Info, favorite state and presenter state play no part.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as StoredTraceEvent;
			return other != null && SerialNumber == other.SerialNumber
				&& Source == other.Source
				&& _event.Equals(other._event)
				&& _dataSize == other._dataSize
				&& ProcessingTimestamp.Equals(other.ProcessingTimestamp);
		}

		public override int GetHashCode()
		{
			// Combines the same fields that Equals compares, so objects that are equal get equal
			// hashes.
			return unchecked(((((912928627 * -1521134295 + EqualityComparer<ITraceSource>.Default.GetHashCode(Source)) * -1521134295 + _event.GetHashCode()) * -1521134295 + _dataSize.GetHashCode()) * -1521134295 + SerialNumber.GetHashCode()) * -1521134295 + ProcessingTimestamp.GetHashCode());
		}
	}
	#endregion
	#region SequentialTraceNavigator
	class SequentialTraceNavigator : TraceEventIterator, ICurrentEventSource
	{
		readonly ITraceSource _source;
		readonly object _lock;
		int _currentIndex;
		ITraceEvent _traceEvent;

		public SequentialTraceNavigator(ITraceSource source, int index)
		{
			_source = source;
			_lock = source.SyncRoot ?? new object();
			_currentIndex = index;
		}

		public int TotalCount
		{
			get
			{
				lock (_lock)
					return _source.Count;
			}
		}

		public ITraceEvent CurrentEvent { get { return _traceEvent; } private set { _traceEvent = value; } }

		public ITraceEvent Step(NavigationDirection direction)
		{
			lock(_lock)
			{
				int next;
				// A negative index means there is no position yet. Forward then starts at 0 and
				// backward at Count-1, so with Count=5, backward gives 4.
				if (_currentIndex < 0)
					next = direction == NavigationDirection.Forward ? 0 : _source.Count - 1;
				else
					next = _currentIndex + (direction == NavigationDirection.Forward ? 1 : -1);

				var evt = _source.ReadEvent(next, out long dataOffset);

				// On an invalid read the position is not moved, so stepping the other way resumes
				// next to the last valid event.
				if (!evt.IsValid)
				{
					CurrentEvent = null;
					return null;
				}

				_currentIndex = next;
				return CurrentEvent = new StoredTraceEvent(_source, _currentIndex, evt, (int)dataOffset);
			}
		}
	}
	#endregion
	#region TracepointNavigator
	class TracepointNavigator : TraceEventIterator, ICurrentEventSource
	{
		readonly ITraceSource _source;
		readonly object _lock;
		TracepointSearchState[] _threads;

		int _currentIndex = -1;
		readonly int _extended;
		ITraceEvent _traceEvent;

		public ITraceEvent CurrentEvent { get { return _traceEvent; } private set { _traceEvent = value; } }

		/// <summary>
		/// For each span, ResolveIndex moves the span's cursor to the given index. The event there
		/// becomes CurrentEvent only if that span resolves to exactly this index. _currentIndex is
		/// set even when no span holds the index.
		/// </summary>
		public TracepointNavigator(ITraceSource source, ITracepointSpan[] threads, int index, int extended = -1)
		{
			_source = source;
			_lock = source.SyncRoot ?? new object();
			// The elements are mutable structs. They are only ever called through _threads[i], so
			// their cached state is updated inside the array and not in a copy.
			_threads = threads.ArraySelect(i => new TracepointSearchState(i));
			_extended = extended;

			if (index >= 0)
			{
				for (int i = 0; i < _threads.Length; i++)
				{
					var newIndex = _threads[i].ResolveIndex(source, index);
					if (newIndex == index)
					{
						var evt = _threads[i].LoadEvent(source, NavigationAnchor.Current, newIndex, out var dataOffset);
						if (evt.IsValid)
							CurrentEvent = new StoredTraceEvent(source, index, evt, (int)dataOffset);
					}
				}

				_currentIndex = index;
			}
		}

		public int TotalCount
		{
			get
			{
				lock (_lock)
				{
					// Without spans this is the whole source count; with spans it is the sum of
					// their event counts.
					if (_threads.IsNullOrEmpty())
						return _source.Count;
					return _threads.Sum(t => t.Range.EventCount);
				}
			}
		}

		public ITraceEvent Step(NavigationDirection direction)
		{
			lock (_lock)
			{
				var currentIndex = _currentIndex;
				// Stepping backward with no position starts from Count, so every index is below it
				// and counts as a candidate.
				if (currentIndex < 0 && direction == NavigationDirection.Backward)
					currentIndex = _source.Count;
				var bestIndex = -1;
				var bestMode = NavigationAnchor.Current;
				var bestValue = -1;
				// Each span offers its previous, current and next cached indices. The nearest one
				// beyond currentIndex in the step direction wins, and bestIndex keeps the span
				// that last improved it.
				for (int i = 0; i < _threads.Length; i++)
				{
					if (_threads[i].TryFindBetween(_source, currentIndex, direction, ref bestMode, ref bestValue))
						bestIndex = i;
				}

				if (bestIndex < 0)
				{
					// When no span has a candidate, the extended event can still be reached if it
					// lies between the current index and the end (Count going forward, -1 going
					// backward).
					if (PossiblyGetExtended(currentIndex, (direction == NavigationDirection.Forward) ? _source.Count : -1))
					{
						var evt = _source.ReadEvent(_extended, out var dataOffset);
						if (evt.IsValid)
						{
							_currentIndex = _extended;
							return CurrentEvent = new StoredTraceEvent(_source, _extended, evt, (int)dataOffset, true);
						}
					}

					return CurrentEvent = null;
				}
				else
				{
					// If the extended event lies strictly between the current index and the
					// winning candidate, it is returned first and marked as injected.
					if (PossiblyGetExtended(currentIndex, bestValue))
					{
						var evt = _source.ReadEvent(_extended, out var dataOffset);
						if (evt.IsValid)
						{
							_currentIndex = _extended;
							return CurrentEvent = new StoredTraceEvent(_source, _extended, evt, (int)dataOffset, true);
						}
					}

					var evt2 = _threads[bestIndex].LoadEvent(_source, bestMode, bestValue, out var dataOffset2);
					if (!evt2.IsValid)
						return CurrentEvent = null;
					_currentIndex = bestValue;
					return CurrentEvent = new StoredTraceEvent(_source, bestValue, evt2, (int)dataOffset2);
				}
			}
		}

		/// <summary>
		/// Strict betweenness in either order. With current 10 and best 20: extended 15 gives true,
		/// and extended 20 or 10 gives false.
		/// </summary>
		bool PossiblyGetExtended(int currentIndex, int bestIndex)
		{
			if (_extended < 0)
				return false;
			if (currentIndex < bestIndex)
				return _extended > currentIndex && _extended < bestIndex;
			else
				return _extended < currentIndex && _extended > bestIndex;
		}

		/// <summary>
		/// A cursor for one span. _linearSearchStartIndexForward is a span event index and
		/// _cachedForwardEvent is the raw event there; its OwnIndex and NextAbsoluteIndex supply
		/// the neighbouring candidates. _cachedForwardTimestamp holds ReadEvent's out value for
		/// that event.
		/// </summary>
		struct TracepointSearchState
		{
			public readonly ITracepointSpan Range;
			int _linearSearchStartIndexForward;
			RawTraceEvent _cachedForwardEvent;
			long _cachedForwardTimestamp;

			public TracepointSearchState(ITracepointSpan ts)
			{
				Range = ts;
				_linearSearchStartIndexForward = -1;
				// NextAbsoluteIndex -1 marks the cache as empty; TryFindBetween checks for this.
				_cachedForwardEvent = new RawTraceEvent() { NextAbsoluteIndex = -1 };
				_cachedForwardTimestamp = 0;
			}

			public int ResolveIndex(ITraceSource source, int rawValue)
			{
				// An empty span leaves the cursor unchanged, so it still returns -1 if it was
				// never resolved.
				if (Range.EventCount != 0)
				{
					if (rawValue >= Range.EndIndex)
						_linearSearchStartIndexForward = Range.EndIndex;
					else if (rawValue <= Range.StartIndex)
						_linearSearchStartIndexForward = Range.StartIndex;
					else
					{
						var divisor = source.IndexInterval;
						int start;

						// Scanning starts at the span start when IndexInterval is 0. Otherwise it
						// starts from the partition's mapped index; for example, with interval
						// 100, rawValue 250 scans from MapToIndex(2).
						if (divisor == 0) //Non-partitioned
							start = Range.StartIndex;
						else
							start = Range.MapToIndex(rawValue / divisor);

						while (true)
						{
							var evt = source.ReadEvent(start, out _cachedForwardTimestamp);
							if (!evt.IsValid)
								break;
							// Follows the NextAbsoluteIndex chain until it reaches rawValue or the
							// last span event whose successor lies beyond rawValue. The result
							// equals rawValue only when rawValue is an event of this span.
							if (start == rawValue || evt.NextAbsoluteIndex > rawValue)
							{
								_cachedForwardEvent = evt;
								_linearSearchStartIndexForward = start;
								break;
							}
							start = evt.NextAbsoluteIndex;
						}
					}
				}

				return _linearSearchStartIndexForward;
			}

			public override string ToString()
			{
				return $"{_cachedForwardEvent.OwnIndex} <= {_linearSearchStartIndexForward} => {_cachedForwardEvent.NextAbsoluteIndex}";
			}

			public bool TryFindBetween(ITraceSource source, int startIndex, NavigationDirection direction, ref NavigationAnchor anchorMode, ref int anchorValue)
			{
				bool hasResult = false;
				if (_cachedForwardEvent.NextAbsoluteIndex < 0)
				{
					if (_linearSearchStartIndexForward < 0)
						_cachedForwardEvent = new RawTraceEvent() { NextAbsoluteIndex = Range.StartIndex, OwnIndex = Range.EndIndex };
					else
					{
						var evt = source.ReadEvent(_linearSearchStartIndexForward, out _cachedForwardTimestamp);
						if (!evt.IsValid)
							return false;
						_cachedForwardEvent = evt;
					}
				}

				// The non-short-circuit | runs all three checks, so each one can tighten the
				// shared anchor.
				return hasResult
					| TryCheckIndex(_cachedForwardEvent.OwnIndex, startIndex, direction, NavigationAnchor.Previous, ref anchorMode, ref anchorValue)
					| TryCheckIndex(_linearSearchStartIndexForward, startIndex, direction, NavigationAnchor.Current, ref anchorMode, ref anchorValue)
					| TryCheckIndex(_cachedForwardEvent.NextAbsoluteIndex, startIndex, direction, NavigationAnchor.Next, ref anchorMode, ref anchorValue);
			}

			/// <summary>
			/// Negative indices are ignored. Forward accepts an index above startIndex that beats
			/// the current best; backward accepts an index below startIndex that beats it. For
			/// example, forward from 10 with candidates 8, 12 and 15 picks 12.
			/// </summary>
			bool TryCheckIndex(int forwardTestIndex, int startIndex, NavigationDirection direction, NavigationAnchor bestMode, ref NavigationAnchor anchorMode, ref int anchorValue)
			{
				if (direction == NavigationDirection.Forward)
				{
					if (forwardTestIndex >= 0 && forwardTestIndex > startIndex && (forwardTestIndex < anchorValue || anchorValue < 0))
					{
						anchorValue = forwardTestIndex;
						anchorMode = bestMode;
						return true;
					}
				}
				else if((forwardTestIndex >= 0) && (forwardTestIndex < startIndex))
				{
					if ((forwardTestIndex > anchorValue || anchorValue < 0))
					{
						anchorValue = forwardTestIndex;
						anchorMode = bestMode;
						return true;
					}
				}

				return false;
			}

			public RawTraceEvent LoadEvent(ITraceSource source, NavigationAnchor fwd, int index, out long dataOffset)
			{
				// Only a Current anchor with a valid cache reuses the cached event. Any other case
				// reads from the source and moves the cursor, so the next TryFindBetween offers
				// the new event's neighbours. A failed read leaves the cache as it was.
				if(fwd != NavigationAnchor.Current || !_cachedForwardEvent.IsValid)
				{
					var evt = source.ReadEvent(index, out dataOffset);
					if (!evt.IsValid)
						return default(RawTraceEvent);
					_cachedForwardEvent = evt;
					_cachedForwardTimestamp = dataOffset;
					_linearSearchStartIndexForward = index;
				}
				else
					dataOffset = _cachedForwardTimestamp;

				return _cachedForwardEvent;
			}
		}

		/// <summary>
		/// Records which cached index a candidate came from, which tells LoadEvent whether it may
		/// reuse the cache.
		/// </summary>
		enum NavigationAnchor
		{
			Previous = 0,
			Current = 1,
			Next = 2,
		}
	}
	#endregion
	/// <summary>
	/// Direct lookup by source index; returns null when the read is invalid.
	/// </summary>
	public static ITraceEvent FindEvent(ITraceSource source, int serialNumber)
	{
		var event2 = source.ReadEvent(serialNumber, out var dataOffset);
		if (!event2.IsValid)
			return null;
		return new StoredTraceEvent(source, serialNumber, event2, (int)dataOffset);
	}

	public static TraceEventIterator CreateStepNavigator(ITraceSource source, FrameFilter newStartPosition, ITraceEvent fromEvent, ITraceEvent toEvent)
	{
		if (fromEvent != null)
			if ((fromEvent as StoredTraceEvent)?.Source != source)
				throw new Exception("Cannot navigate to event from a different source");
		// A foreign or non-stored toEvent is dropped quietly, not rejected.
		if ((toEvent as StoredTraceEvent)?.Source != source)
			toEvent = null;

		if (newStartPosition is FrameFilter.AllFrameFilter)
			return new SequentialTraceNavigator(source, fromEvent?.SerialNumber ?? -1);

		// Only frames that implement ITracepointSpan become spans. toEvent's serial number becomes
		// the extended event visited on the way.
		if (newStartPosition is FrameFilter.ListFrameFilter se)
		{
			var threads = se.Frames.EnsureNotNull().OfType<ITracepointSpan>().ToArray();
			if (threads.IsNullOrEmpty())
				throw new Exception("No tracepoints selected");
			return new TracepointNavigator(source, threads, fromEvent?.SerialNumber ?? -1, toEvent?.SerialNumber ?? -1);
		}

		throw new Exception("Invalid trace step request");
	}

}

namespace ZalmeZa.FileFormats.TraceFiles
{
	/// <summary>
	/// A per-event user annotation held by the source. Readers treat a missing entry the same as a
	/// null description and false IsFavorite.
	/// </summary>
	public class TraceEventDescription
	{
		public int EventIndex;
		public string Description;
		public bool IsFavorite;
	}
}
