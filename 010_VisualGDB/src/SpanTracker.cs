/*
 * Keeps the text spans of one text view and raises SpansChanged whenever they change, so listeners
 * re-query. Two collections are kept. itemSpans is replaced as a whole by ReplaceSpans. spans is a
 * dictionary keyed by SpanKey, kept by AddSpan, UpdateSpan and RemoveSpan, which also choose the
 * single activeSpan. Each of these posts its work to the synchronization context captured in the
 * constructor, so the collections change only on that thread and errors go to the attached scope.
 * GetOrCreate shares one tracker per buffer through its property bag, and FindOverlappingSpans
 * reports which tracked spans meet given snapshot spans.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using MeldeTia.Tools;
using Point = System.Windows.Point;

internal class SpanTracker : SpanListener
{
	/// <summary>
	/// Captured in the constructor; all posted mutations and change notifications run on it.
	/// </summary>
	private readonly SynchronizationContext syncContext;

	/// <summary>
	/// Set by Attach and cleared by Detach. Exceptions from posted work go to it and are dropped
	/// when no scope is attached.
	/// </summary>
	private IVariableScope scope;

	private readonly ITextView textView;

	private EventHandler<SnapshotSpanEventArgs> spansChanged;

	/// <summary>
	/// At most one dictionary span is active, and it is the only one FindOverlappingSpans returns
	/// when activeOnly is set.
	/// </summary>
	private TrackedSpan activeSpan;

	private readonly Dictionary<SpanKey, TrackedSpan> spans = new Dictionary<SpanKey, TrackedSpan>();

	/// <summary>
	/// Swapped as a whole list, so code already iterating the old list keeps a consistent list.
	/// </summary>
	private List<TrackedSpan> itemSpans = new List<TrackedSpan>();

	public event EventHandler<SnapshotSpanEventArgs> SpansChanged
	{
		add
		{
			// Lock-free subscribe: Delegate.Combine is retried until CompareExchange installs the
			// result over an unchanged field, so concurrent subscribers are not lost.
			EventHandler<SnapshotSpanEventArgs> val = this.spansChanged;
			EventHandler<SnapshotSpanEventArgs> val2;
			do
			{
				val2 = val;
				EventHandler<SnapshotSpanEventArgs> value2 = (EventHandler<SnapshotSpanEventArgs>)Delegate.Combine(val2, value);
				val = System.Threading.Interlocked.CompareExchange(ref this.spansChanged, value2, val2);
			}
			while (val != val2);
		}
		remove
		{
			// Same retry loop as add, using Delegate.Remove.
			EventHandler<SnapshotSpanEventArgs> val = this.spansChanged;
			EventHandler<SnapshotSpanEventArgs> val2;
			do
			{
				val2 = val;
				EventHandler<SnapshotSpanEventArgs> value2 = (EventHandler<SnapshotSpanEventArgs>)Delegate.Remove(val2, value);
				val = System.Threading.Interlocked.CompareExchange(ref this.spansChanged, value2, val2);
			}
			while (val != val2);
		}
	}

	public SpanTracker(ITextView textView)
	{
		// Creating a WinForms control installs a Windows Forms synchronization context on the
		// calling thread if none is set. The tracker must therefore be built on the UI thread,
		// whose context it then keeps.
		using (System.Windows.Forms.Control control = new System.Windows.Forms.Control())
		{
			control.CreateControl();
			syncContext = SynchronizationContext.Current;
			if (syncContext == null)
			{
				throw new Exception("Cannot get synchronization context of the GUI thread");
			}
		}
		this.textView = textView;
	}

	public void ReplaceSpans(IEnumerable<SpanItem> items)
	{
		// Returns at once. items is enumerated only when the posted work runs, so the caller must
		// not change it afterwards.
		syncContext.Post(delegate
		{
			try
			{
				List<TrackedSpan> newSpans = new List<TrackedSpan>();
				ITextSnapshot textSnapshot = this.textView.TextSnapshot;
				if (items != null)
				{
					foreach (SpanItem item in items)
					{
						// Lengths past the snapshot end are clipped. For example, start 90 and
						// length 20 in a 100-character snapshot give length 10.
						int length = item.i_4();
						if (item.l_2() + item.i_4() > textSnapshot.Length)
						{
							length = textSnapshot.Length - item.l_2();
						}
						// EdgeInclusive lets the span grow when text is typed at either edge.
						TrackedSpan trackedSpan = new TrackedSpan(item, textSnapshot.CreateTrackingSpan(new SnapshotSpan(textSnapshot, item.l_2(), length).Span, SpanTrackingMode.EdgeInclusive), false);
						// The handlers registered with the item mark this tracked span invalidated
						// and post a change notification.
						item.c_2(new EventHandler(trackedSpan.MarkInvalidated));
						item.c_2(new EventHandler(this.OnSpanChanged));
						newSpans.Add(trackedSpan);
					}
				}
				// The new list is swapped in first, then the old spans are disposed, which
				// disposes the items they wrap.
				foreach (TrackedSpan oldSpan in Interlocked.Exchange(ref this.itemSpans, newSpans))
				{
					oldSpan.Dispose();
				}
				// One notification covers all replaced spans.
				this.RaiseSpansChanged();
			}
			catch (Exception ex)
			{
				// Errors go to the attached scope and are swallowed when there is none.
				IVariableScope currentScope = this.scope;
				if (currentScope != null)
				{
					currentScope.d_2(ex);
				}
			}
		}, (object)null);
	}

	public void RemoveSpan(SpanKey key)
	{
		// Null keys are ignored before anything is posted.
		if (!((object)key == null))
		{
			syncContext.Post(delegate
			{
				try
				{
					if (spans.TryGetValue(key, out var value))
					{
						// activeSpan is cleared first so FindOverlappingSpans cannot return a
						// removed span.
						if (value == activeSpan)
						{
							activeSpan = null;
						}
						// After removal, the key passed in is disposed and listeners are notified.
						spans.Remove(key);
						((IDisposable)key).Dispose();
						RaiseSpansChanged();
					}
				}
				catch (Exception ex)
				{
					IVariableScope currentScope = this.scope;
					if (currentScope != null)
					{
						currentScope.d_2(ex);
					}
				}
			}, (object)null);
		}
	}

	public void AddSpan(SpanKey key, SpanInfo info)
	{
		if (!((object)key == null))
		{
			syncContext.Post(delegate
			{
				try
				{
					// A key that is already present is left as it is; changing a span goes through
					// UpdateSpan.
					if (!spans.ContainsKey(key))
					{
						ITextSnapshot textSnapshot = this.textView.TextSnapshot;
						// The span is built on the view's current snapshot, so its positions must
						// refer to that snapshot.
						TrackedSpan value = new TrackedSpan(key, textSnapshot.CreateTrackingSpan(new SnapshotSpan(textSnapshot, info.a, info.b), SpanTrackingMode.EdgeInclusive), false);
						spans[key] = value;
						// A TransientSpanKey is tracked but never made active here, while any
						// other key becomes the active span.
						if (!(key is TransientSpanKey))
						{
							activeSpan = value;
						}
						RaiseSpansChanged();
					}
				}
				catch (Exception ex)
				{
					IVariableScope currentScope = this.scope;
					if (currentScope != null)
					{
						currentScope.d_2(ex);
					}
				}
			}, (object)null);
		}
	}

	public void UpdateSpan(SpanKey key, SpanInfo info, bool isPinned)
	{
		if (!((object)key == null))
		{
			syncContext.Post(delegate
			{
				try
				{
					bool wasActive = false;
					// Only existing keys are updated; an unknown key does nothing.
					if (this.spans.TryGetValue(key, out var value))
					{
						if (activeSpan == value)
						{
							activeSpan = null;
							wasActive = true;
						}
						bool wasPinned = value.IsPinned;
						// The key is reused by the new span, so it is only disposed when the old
						// span holds a different key object.
						if (!ReferenceEquals(value?.key, key))
						{
							value?.Dispose();
						}
						ITextSnapshot textSnapshot = textView.TextSnapshot;
						TrackedSpan value2 = new TrackedSpan(key, textSnapshot.CreateTrackingSpan(new SnapshotSpan(textSnapshot, info.a, info.b), SpanTrackingMode.EdgeInclusive), isPinned);
						this.spans[key] = value2;
						// The new unpinned span becomes active if the old one was active, was
						// pinned, or nothing is active. For example, turning a pinned span into an
						// unpinned one makes it active, while a pinned span never is.
						if (!isPinned && (wasActive || wasPinned || activeSpan == null))
						{
							activeSpan = value2;
						}
						RaiseSpansChanged();
					}
				}
				catch (Exception ex)
				{
					IVariableScope currentScope = scope;
					if (currentScope != null)
					{
						currentScope.d_2(ex);
					}
				}
			}, (object)null);
		}
	}

	public void Attach(IVariableScope newScope)
	{
		// The scope is kept for error reporting before this tracker is handed to it.
		scope = newScope;
		newScope.a_2(this);
	}

	public void Detach()
	{
		// After this, errors from posted work are no longer reported anywhere.
		scope?.b_2();
		scope = null;
	}

	public static SpanTracker GetOrCreate(ITextView view, ITextBuffer buffer)
	{
		// A stored value under the SpanListener key that is not a SpanTracker is removed and
		// replaced, so the buffer ends up with one tracker. The view is used only when a new
		// tracker is built.
		if (((IPropertyOwner)buffer).Properties.ContainsProperty((object)typeof(SpanListener)))
		{
			SpanTracker existing = ((IPropertyOwner)buffer).Properties.GetProperty((object)typeof(SpanListener)) as SpanTracker;
			if (existing != null)
			{
				return existing;
			}
			((IPropertyOwner)buffer).Properties.RemoveProperty((object)typeof(SpanListener));
		}
		SpanTracker tracker = new SpanTracker(view);
		((IPropertyOwner)buffer).Properties.AddProperty((object)typeof(SpanListener), (object)tracker);
		return tracker;
	}

	public List<TrackedSpan> FindOverlappingSpans(IEnumerable<SnapshotSpan> snapshotSpans, bool activeOnly = false)
	{
		List<TrackedSpan> result = new List<TrackedSpan>();
		// activeOnly checks only the active span and skips both collections.
		if (activeOnly)
		{
			TrackedSpan active = activeSpan;
			if (active != null && active.Intersects(snapshotSpans))
			{
				result.Add(active);
			}
			return result;
		}
		// The collections are read directly, so this belongs on the thread the mutations are
		// posted to. Item spans come first, then dictionary spans.
		if (itemSpans != null)
		{
			foreach (TrackedSpan itemSpan in itemSpans)
			{
				if (itemSpan.Intersects(snapshotSpans))
				{
					result.Add(itemSpan);
				}
			}
		}
		foreach (TrackedSpan value in spans.Values)
		{
			if (value.Intersects(snapshotSpans))
			{
				result.Add(value);
			}
		}
		return result;
	}

	internal List<TrackedSpan> FindOverlappingSpan(SnapshotSpan span)
	{
		return FindOverlappingSpans((IEnumerable<SnapshotSpan>)new SnapshotSpan[1] { span });
	}

	/// <summary>
	/// Item change callbacks can come from any thread, so the notification is posted.
	/// </summary>
	private void OnSpanChanged(object sender, EventArgs e)
	{
		syncContext.Post(RaiseSpansChangedCallback, (object)null);
	}

	private void RaiseSpansChanged()
	{
		try
		{
			ITextSnapshot textSnapshot = textView.TextSnapshot;
			if (textSnapshot != null)
			{
				// The whole snapshot is reported as changed, for example 0 to 2000 in a
				// 2000-character buffer, not just the spans that moved.
				spansChanged?.Invoke((object)this, new SnapshotSpanEventArgs(new SnapshotSpan(textSnapshot, 0, textSnapshot.Length)));
			}
		}
		catch (System.Exception ex)
		{
			this.scope?.d_2(ex);
		}
	}

	private void RaiseSpansChangedCallback(object state)
	{
		this.RaiseSpansChanged();
	}

	/// <summary>
	/// Pairs a key with its tracking span; disposing the pair disposes the key.
	/// </summary>
	public class TrackedSpan : IDisposable
	{
		public readonly bool IsPinned;

		public readonly ITrackingSpan trackingSpan;

		/// <summary>
		/// Set by MarkInvalidated and never reset, so an invalidated span stops matching for good.
		/// </summary>
		private bool invalidated;

		public readonly SpanKey key;

		public bool IsInvalidated
		{
			get
			{
				return this.invalidated;
			}
			private set
			{
				this.invalidated = value;
			}
		}

		public TrackedSpan(SpanKey key, ITrackingSpan trackingSpan, bool isPinned = false)
		{
			this.key = key;
			this.trackingSpan = trackingSpan;
			this.IsPinned = isPinned;
		}

		public void Dispose()
		{
			((System.IDisposable)this.key).Dispose();
		}

		public SourceItem CreateItem(ITextSnapshot snapshot)
		{
			return new SourceItem(this.key);
		}

		public void MarkInvalidated(object sender, EventArgs e)
		{
			this.IsInvalidated = true;
		}

		public bool Intersects(IEnumerable<SnapshotSpan> snapshotSpans)
		{
			// Invalidated and pinned spans never match, which hides them from every overlap query.
			if (IsInvalidated || IsPinned)
			{
				return false;
			}
			foreach (SnapshotSpan item in snapshotSpans)
			{
				// Each span is mapped into the query's snapshot first, so queries on newer
				// snapshots see positions shifted by edits.
				if (trackingSpan.GetSpan(item.Snapshot).IntersectsWith(item.Span))
				{
					return true;
				}
			}
			return false;
		}
	}
}
