/*
 * Tracks the debugger's ThreadContext objects by GDB thread id, and the thread groups they belong
 * to, under one lock. The constructor subscribes to session thread events and creates thread 1 in
 * the current group. Thread-added and frame-selected events create a thread or replace it in a new
 * group, and each new thread is announced to the engine. When advanced info is requested, or
 * GetThreadsOf runs while the debug tool window is open, the full list is re-queried; threads GDB
 * no longer reports are removed and refreshed. TakeGroups and ReleaseGroup empty the group maps,
 * and Unsubscribe detaches from the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB;

class ThreadRegistry
{
    object sync;
    /// <summary>
    /// Keyed by GDB thread id. A thread whose group changes is replaced by a new ThreadContext.
    /// </summary>
    Dictionary<int, ThreadContext> threadIdMap;
    readonly DebugSession session;
    readonly GDBDebugEngine engine;
    Dictionary<string, ThreadGroup> groupsByName;
    ThreadGroup currentGroup;

    public ThreadGroup CurrentGroup
    {
        get
        {
            return currentGroup;
        }
    }

    public ThreadRegistry(GDBDebugEngine engine, DebugSession session, ThreadGroup currentGroup)
    {
        sync = new object();
        threadIdMap = new Dictionary<int, ThreadContext>();
        groupsByName = new Dictionary<string, ThreadGroup>();

        this.currentGroup = currentGroup;
        this.session = session;
        this.engine = engine;

        session.SubscribeThreadEvents(OnThreadEvent);
        // Thread 1 exists from the start when a current group was given, and it is announced like
        // any new thread.
        GetOrCreateThread(1, true);
    }

    private void OnThreadEvent(object sender, ThreadEventArgs e)
    {
        switch (e.EventType)
        {
            case ThreadEventKind.ThreadAdded:
                OnSingleThreadEvent(e.ThreadID, e.GroupName);
                break;
            case ThreadEventKind.FrameSelected:
                OnSingleThreadEvent(e.ThreadID, e.GroupName);
                break;
        }
    }

    private void OnSingleThreadEvent(int id, string groupName)
    {
        ThreadContext obj;
        lock (sync)
        {
            ThreadGroup group;
            // A missing or unknown group name falls back to the current group.
            if (groupName == null || !groupsByName.TryGetValue(groupName, out group))
                group = this.currentGroup;

            // A thread already known in the same group is left alone, so repeated events do not
            // announce it again.
            if (threadIdMap.TryGetValue(id, out obj) && obj.Group == group)
                return;

            // With no group to place it in, no thread is created.
            if (group == null)
                return;

            threadIdMap[id] = obj = new ThreadContext(engine, id, group);
        }

        // Announced after the lock is released.
        if (obj != null)
            RaiseSingleThreadEvent(obj);
    }

    private void RaiseSingleThreadEvent(ThreadContext thread)
    {
        // Each announced thread gets this handler, so a request for its advanced info triggers a
        // full list refresh.
        thread.AdvancedInfoRequested += UpdateThreadInfo;
        engine.DispatchEvent(new ThreadPropertyNode(thread), false);
    }

    private void UpdateThreadInfo(ThreadContext thread)
    {
        Log.Verbose.Write("Advanced thread info requested");
        UpdateNativeThreadList();
    }

    public void MapThreadGroup(string name, ThreadGroup group)
    {
        lock (sync)
        {
            if (name != null)
                groupsByName[name] = group;
        }
    }

    public void UnmapThreadGroup(string name)
    {
        lock (sync)
        {
            if (name != null)
                groupsByName.Remove(name);
        }
    }

    public ThreadContext GetOrCreateThread(int tid, bool allowCreate)
    {
        lock (sync)
        {
            ThreadContext result;
            bool newlyCreated = false;
            if (!threadIdMap.TryGetValue(tid, out result))
            {
                // Creation needs both permission and a current group; otherwise null is returned
                // for an unknown id.
                if (allowCreate && currentGroup != null)
                {
                    result = new ThreadContext(engine, tid, currentGroup);
                    threadIdMap[tid] = result;
                    newlyCreated = true;
                }
            }

            // Announced while the lock is still held, unlike in OnSingleThreadEvent.
            if (result != null && newlyCreated)
                RaiseSingleThreadEvent(result);

            return result;
        }
    }

    private void UpdateNativeThreadList()
    {
        Log.Verbose.Write("Querying all threads from GDB session...");
        // Queried outside the lock. A null or empty list leaves the map unchanged.
        var threadList = session.QueryThreads(default(ThreadQuery))?.ToArray();

        Log.Verbose.Write(String.Format("Got {0} threads.", threadList?.Length));

        if (threadList == null || threadList.Length == 0)
            return;

        // Starts as a copy of every known thread, and each id GDB reports is set to null. Entries
        // still non-null afterwards are threads GDB no longer has: with known 1, 2, 3 and GDB
        // listing 1, 3, thread 2 is removed and refreshed.
        Dictionary<int, ThreadContext> toDelete = new Dictionary<int, ThreadContext>();

        lock (sync)
        {
            foreach (var thread in threadIdMap)
                toDelete[thread.Key] = thread.Value;

            foreach (var thread in threadList)
            {
                toDelete[thread.Id] = null;
                // Re-enters the same lock. Ids not yet known are created in the current group.
                var gdbThread = GetOrCreateThread(thread.Id, true);
                if (gdbThread != null)
                    gdbThread.GDBData = thread;
            }

            foreach (var thread in toDelete)
            {
                if (thread.Value != null)
                {
                    threadIdMap.Remove(thread.Key);
                    engine.RequestThreadRefresh(thread.Value);
                }
            }
        }
    }

    public List<ThreadGroup> TakeGroups()
    {
        lock (sync)
        {
            List<ThreadGroup> groups;
            groups = new List<ThreadGroup>();

            foreach (var group in groupsByName.Values)
                groups.Add(group);

            // The current group is added once even when it is also mapped by name. Afterwards the
            // registry holds no groups.
            if (currentGroup != null && !groups.Contains(currentGroup))
                groups.Add(currentGroup);

            currentGroup = null;
            groupsByName.Clear();
            return groups;
        }
    }

    public IEnumerable<ThreadContext> GetThreadsOf(ThreadGroup group)
    {
        Log.Debug.Write(String.Format("Full thread list requested ({0})", engine.IsDebugToolWindowOpen));
        // The native list is re-queried only while the tool window is open; otherwise the current
        // map is used.
        if (engine.IsDebugToolWindowOpen)
            UpdateNativeThreadList();

        List<ThreadContext> result = new List<ThreadContext>();

        lock (sync)
        {
            foreach (var p in threadIdMap)
                if (p.Value.Group == group)
                    result.Add(p.Value);
        }

        return result;
    }

    public void ReleaseGroup(ThreadGroup group, out bool shouldGroupBeDestroyed)
    {
        lock (sync)
        {
            // Only the first name mapped to the group is removed. The loop stops right after
            // Remove, before the enumerator advances over the changed dictionary.
            foreach (var key in groupsByName)
            {
                if (key.Value == group)
                {
                    groupsByName.Remove(key.Key);
                    break;
                }
            }

            if (currentGroup == group)
                currentGroup = null;

            // The group may be destroyed only when no group is current and no named groups remain.
            shouldGroupBeDestroyed = currentGroup == null && groupsByName.Count == 0;
        }
    }

    public void Unsubscribe()
    {
        session.UnsubscribeThreadEvents(OnThreadEvent);
    }
}
