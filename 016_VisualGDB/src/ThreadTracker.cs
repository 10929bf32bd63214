/*
 * Keeps the engine's map of thread ids to DebugContext objects in step with the GDB session, and
 * maps thread-group ids to their host process. Session events create, move or drop threads. New
 * threads are announced with a ThreadCreateEvent, and dropped ones get a refresh request. When
 * tool windows are visible or a thread asks for advanced info, the full thread list is fetched
 * from the session and reconciled with the map. Access to the maps and the primary process is
 * guarded by m_Lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB;

partial class ThreadTracker
{
	private object m_Lock;

	private Dictionary<int, DebugContext> m_Threads;
	private Dictionary<string, DebugHostBase> m_Groups;
	private DebugHostBase m_PrimaryProcess;

	private readonly DebugSessionWrapper m_Session;
	private readonly VisualGDB.GDBDebugEngine m_Engine;

	public DebugHostBase PrimaryProcess
	{
		get { return m_PrimaryProcess; }
	}

	public ThreadTracker(VisualGDB.GDBDebugEngine engine, DebugSessionWrapper session, DebugHostBase primaryProcess)
	{
		m_Lock = new object();

		m_Threads = new Dictionary<int, DebugContext>();
		m_Groups = new Dictionary<string, DebugHostBase>();

		m_PrimaryProcess = primaryProcess;

		m_Session = session;
		m_Engine = engine;
		session.AddSessionEventHandler(OnSessionEvent);
		// Thread 1 is created up front in the primary process and announced.
		GetOrCreateThread(1, true);
	}

	private void OnSessionEvent(object sender, ThreadEventArgs args)
	{
		switch (args.Kind)
		{
			case ThreadEventKind.ThreadCreated:
				AddThread(args.ThreadID, args.GroupID);
				return;
			case ThreadEventKind.ThreadExited:
				RemoveThread(args.ThreadID, args.GroupID);
				return;
			// A group change reuses AddThread, which replaces the context when the thread's host
			// differs.
			case ThreadEventKind.ThreadGroupChanged:
				AddThread(args.ThreadID, args.GroupID);
				return;
		}
	}

	private void AddThread(int threadID, string groupID)
	{
		DebugContext result;
		lock (m_Lock)
		{
			DebugHostBase host;
			// A null or unregistered group id falls back to the primary process.
			if (groupID == null || !m_Groups.TryGetValue(groupID, out host))
				host = m_PrimaryProcess;

			DebugContext existing;
			// With the same id and the same host there is nothing to do, so the thread is not
			// announced twice.
			if (m_Threads.TryGetValue(threadID, out existing) && existing.Host == host)
				return;

			if (host == null)
				return;

			m_Threads[threadID] = result = new DebugContext(m_Engine, threadID, host);
		}

		// The announcement runs after the lock is released.
		if (result != null)
			AnnounceThread(result);
	}

	private void RemoveThread(int threadID, string groupID)
	{
		DebugContext result;
		lock (m_Lock)
		{
			if (!m_Threads.TryGetValue(threadID, out result))
				return;

			m_Threads.Remove(threadID);
		}

		if (result != null)
			m_Engine.RequestThreadRefresh(result);
	}

	private void AnnounceThread(DebugContext thread)
	{
		thread.AdvancedInfoRequested += OnAdvancedInfoRequested;
		m_Engine.SendDebugEvent(new ThreadCreateEvent(thread), false);
	}

	private void OnAdvancedInfoRequested(DebugContext thread)
	{
		Diagnostics2.Log.Info("Advanced thread info requested");
		QueryAllThreads();
	}

	public void RegisterGroup(string groupID, DebugHostBase host)
	{
		lock (m_Lock)
		{
			if (groupID != null)
				m_Groups[groupID] = host;
		}
	}

	public void UnregisterGroup(string groupID)
	{
		lock (m_Lock)
		{
			if (groupID != null)
				m_Groups.Remove(groupID);
		}
	}

	public DebugContext GetOrCreateThread(int threadID, bool createIfNeeded)
	{
		lock (m_Lock)
		{
			DebugContext result;
			bool created = false;
			if (!m_Threads.TryGetValue(threadID, out result))
			{
				if (createIfNeeded && m_PrimaryProcess != null)
				{
					m_Threads[threadID] = result = new DebugContext(m_Engine, threadID, m_PrimaryProcess);
					created = true;
				}
			}

			// Unlike AddThread, this announcement runs while m_Lock is held.
			if (result != null && created)
				AnnounceThread(result);

			return result;
		}
	}

	public List<DebugHostBase> TakeAllGroups()
	{
		lock (m_Lock)
		{
			List<DebugHostBase> result = new List<DebugHostBase>();
			foreach (var host in m_Groups.Values)
				result.Add(host);

			// The primary process is added once, even when it is also registered as a group.
			if (m_PrimaryProcess != null && !result.Contains(m_PrimaryProcess))
				result.Add(m_PrimaryProcess);

			// Afterwards the tracker holds no hosts, and GetOrCreateThread can no longer create
			// threads.
			m_PrimaryProcess = null;
			m_Groups.Clear();
			return result;
		}
	}

	public void RemoveGroup(DebugHostBase host, out bool noGroupsLeft)
	{
		lock (m_Lock)
		{
			foreach (var i in m_Groups)
			{
				if (i.Value == host)
				{
					// Only the first group mapped to host is removed; the break also stops
					// iteration over the changed dictionary.
					m_Groups.Remove(i.Key);
					break;
				}
			}

			if (m_PrimaryProcess == host)
				m_PrimaryProcess = null;

			// True once neither the primary process nor any group remains.
			noGroupsLeft = m_PrimaryProcess == null && m_Groups.Count == 0;
		}
	}

	public void Unsubscribe()
	{
		m_Session.RemoveSessionEventHandler(OnSessionEvent);
	}

	public IEnumerable<DebugContext> GetThreadsInGroup(DebugHostBase host)
	{
		Diagnostics2.Log.Info(string.Format("Full thread list requested ({0})", m_Engine.ToolWindowsVisible));
		// The thread list is refreshed only while tool windows are visible; otherwise the current
		// map is filtered as is.
		if (m_Engine.ToolWindowsVisible)
			QueryAllThreads();

		List<DebugContext> result = new List<DebugContext>();
		lock (m_Lock)
		{
			foreach (var i in m_Threads)
			{
				if (i.Value.Host == host)
					result.Add(i.Value);
			}
		}

		return result;
	}

	private void QueryAllThreads()
	{
		Diagnostics2.Log.Info("Querying all threads from GDB session...");
		ThreadDescriptor[] threads = m_Session.GetThreads(default(CommandOptions2))?.ToArray();
		Diagnostics2.Log.Info(string.Format("Got {0} threads.", threads == null ? (int?)null : threads.Length));
		// A null or empty reply leaves the map untouched.
		if (threads == null || threads.Length == 0)
			return;

		Dictionary<int, DebugContext> knownThreads = new Dictionary<int, DebugContext>();
		lock (m_Lock)
		{
			foreach (var i in m_Threads)
				knownThreads[i.Key] = i.Value;

			foreach (var t in threads)
			{
				// Threads reported by the session are nulled in the copy, so entries still
				// non-null afterwards are tracked but no longer reported. With tracked {1,2,3} and
				// reported {1,3,4}, thread 4 is created and announced, 1 and 3 get fresh
				// RawProperties, and 2 is removed.
				knownThreads[t.ID] = null;
				// This takes m_Lock again on the same thread, which the lock statement allows. New
				// threads are always placed in the primary process.
				DebugContext newThread = GetOrCreateThread(t.ID, true);
				if (newThread != null)
					newThread.RawProperties = t;
			}

			foreach (var i in knownThreads)
			{
				if (i.Value != null)
				{
					m_Threads.Remove(i.Key);
					m_Engine.RequestThreadRefresh(i.Value);
				}
			}
		}
	}
}
