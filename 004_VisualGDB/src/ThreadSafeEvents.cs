/*
 * Keeps event handlers in a list sorted by ascending priority, changing it only under a lock on
 * that list. RowSourceStore.Raise invokes them in that order.
 */
using System;
using System.Collections.Generic;

public abstract class IRowSourceView<TSender, TEventArgs, TPriorityEnum> where TEventArgs : EventArgs where TPriorityEnum : struct, Enum {
	protected struct HookEntry {
		public ArgsEventHandler<TSender, TEventArgs> Handler;
		public int Priority;
		public HookEntry (ArgsEventHandler<TSender, TEventArgs> Handler, int Priority) {
			this.Handler = Handler;
			this.Priority = Priority;
		}
	}

	/// <summary>
	/// The handlers are kept sorted by ascending priority value.
	/// </summary>
	protected List<HookEntry> Handlers = new List<HookEntry> ();

	public void AddHandler (ArgsEventHandler<TSender, TEventArgs> Handler, TPriorityEnum Priority = default (TPriorityEnum)) {
		if (Handler == null)
			return;
		// Uses the enum's underlying numeric value. An enum value outside the int range throws
		// OverflowException here.
		var Entry = new HookEntry (Handler, Convert.ToInt32 (Priority));
		lock (Handlers) {
			for (int i = 0; i < Handlers.Count; i++) {
				// The strict comparison keeps equal priorities in registration order. With
				// priorities [0,1,1,3], a new 1 is inserted at index 3.
				if (Entry.Priority < Handlers [i].Priority) {
					Handlers.Insert (i, Entry);
					return;
				}
			}

			Handlers.Add (Entry);
		}
	}

	public void RemoveHandler (ArgsEventHandler<TSender, TEventArgs> Handler) {
		if (Handler == null)
			return;
		lock (Handlers)
			Handlers.RemoveAll (b => b.Handler == Handler);
	}
}

public class RowSourceStore<TSender, TEventArgs, TPriorityEnum> : IRowSourceView<TSender, TEventArgs, TPriorityEnum> where TEventArgs : EventArgs where TPriorityEnum : struct, Enum {
	public void Raise (TSender Sender, TEventArgs Args) {
		lock (Handlers) {
			// Handlers run while the lock is held, so other threads block in AddHandler or
			// RemoveHandler until raising finishes. The copy lets a handler on the same thread
			// re-enter the lock and change the list without disturbing this loop.
			var snapshot = Handlers.ToArray ();
			for (int i = 0; i < snapshot.Length; i++)
				snapshot[i].Handler?.Invoke (Sender, Args);
		}
	}
}
