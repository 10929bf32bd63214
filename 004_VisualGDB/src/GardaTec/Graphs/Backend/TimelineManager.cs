using System;
using System.Collections.Generic;
using System.Linq;

namespace GardaTec.Graphs.Backend
{
	/// <summary>
	/// The graph document: timelines (bands) stacked over one X axis, each showing the series
	/// attached to it. A graph sheet adds a timeline per band; a single-variable graph uses the
	/// default timeline. Changed is raised when timelines or series come or go.
	/// </summary>
	public class TimelineManager
	{
		private readonly List<TimelineHandle> _Handles = new List<TimelineHandle>();

		public TimelineManager(ITimeFormatter formatter, bool createDefaultHandle)
		{
			Formatter = formatter;
			if (createDefaultHandle)
				DefaultHandle = AddHandle();
		}

		public ITimeFormatter Formatter { get; }

		/// <summary>
		/// The timeline made by the constructor, or null when none was asked for.
		/// </summary>
		public TimelineHandle DefaultHandle { get; }

		/// <summary>
		/// Converts X values to time, for exporting them.
		/// </summary>
		public IGrapher TimestampProvider => Formatter?.Grapher;

		public TimelineHandle[] Handles
		{
			get
			{
				lock (_Handles)
					return _Handles.ToArray();
			}
		}

		public event EventHandler Changed;

		public TimelineHandle AddHandle()
		{
			var handle = new TimelineHandle(this);
			lock (_Handles)
				_Handles.Add(handle);
			OnChanged();
			return handle;
		}

		/// <summary>
		/// Inserts a new timeline right before or after an existing one.
		/// </summary>
		public TimelineHandle InsertHandle(TimelineHandle existingHandle, bool after)
		{
			var handle = new TimelineHandle(this);
			lock (_Handles)
			{
				int index = _Handles.IndexOf(existingHandle);
				if (index < 0)
					throw new ArgumentException("The timeline does not belong to this graph", nameof(existingHandle));
				_Handles.Insert(after ? index + 1 : index, handle);
			}
			OnChanged();
			return handle;
		}

		public void RemoveHandle(TimelineHandle handle)
		{
			bool removed;
			lock (_Handles)
				removed = _Handles.Remove(handle);
			if (removed)
				OnChanged();
		}

		internal void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);

		/// <summary>
		/// One timeline of the graph and the series shown on it.
		/// </summary>
		public class TimelineHandle
		{
			private readonly List<AttachedSeries> _Series = new List<AttachedSeries>();

			public readonly TimelineManager Manager;

			internal TimelineHandle(TimelineManager manager)
			{
				Manager = manager;
			}

			public AttachedSeries[] Series
			{
				get
				{
					lock (_Series)
						return _Series.ToArray();
				}
			}

			/// <summary>
			/// Shows the series on this timeline until the returned handle is disposed.
			/// </summary>
			public IDisposable Attach(ConnectionInfo data, IConfigurable session)
			{
				var series = new AttachedSeries(data, session);
				lock (_Series)
					_Series.Add(series);
				Manager.OnChanged();
				return new ActionDisposable(() =>
				{
					bool removed;
					lock (_Series)
						removed = _Series.Remove(series);
					if (removed)
						Manager.OnChanged();
				});
			}
		}

		/// <summary>
		/// A series on a timeline, with the session that keeps its plotting style.
		/// </summary>
		public class AttachedSeries
		{
			public readonly ConnectionInfo Data;
			public readonly IConfigurable Session;

			public AttachedSeries(ConnectionInfo data, IConfigurable session)
			{
				Data = data;
				Session = session;
			}
		}
	}
}
