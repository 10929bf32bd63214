/*
 * Keeps a per-file list of tracepoints, sorted by line number, and pushes each list into a side
 * bar that is created when a path is looked up. On every reload, tracepoint groups are bucketed by
 * the source file of their chosen physical tracepoint, and each updated entry is stamped with a
 * new generation number. Entries left with an older number are then emptied. Registration of the
 * manager is added or removed whenever the setting for the current session kind or the suspension
 * flag changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.FileFormats.TraceFiles;
using MeldeTia.Tools;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

class TracepointSideBarManager : IDisposable, IResultResolver, ITracepointSideBarManager
{
    readonly ITracepointCreatingSession session;
    Dictionary<FileKey, SideBarEntry> entries = new Dictionary<FileKey, SideBarEntry>();
    bool suspended;
    IDisposable registration;
    /// <summary>
    /// Incremented under the entries lock on each reload; an entry whose Version differs after a
    /// reload got no tracepoints in it.
    /// </summary>
    int generation;
    public TracepointSideBarManager(ITracepointCreatingSession session)
    {
        this.session = session;
        // Loads once before subscribing, so the dictionary is filled even if no change event ever
        // fires.
        ReloadTracepoints(session.Tracepoints.AllTracepoints);
        session.Tracepoints.TracepointsChanged += (sender, args) => ReloadTracepoints(session.Tracepoints.AllTracepoints);
        UpdateSideBarRegistration();
    }
    class SideBarEntry
    {
        public MappedTracepoint[] tracepoints;
        TracepointsSideBar sideBar;
        public int Version { get; private set; }
        public TracepointsSideBar SideBar => sideBar;
        public void SetTracepoints(MappedTracepoint[] newTracepoints, int version)
        {
            // Locking the entry keeps a concurrent attach and set from interleaving, so the side
            // bar always shows the stored list.
            lock (this)
            {
                tracepoints = newTracepoints;
                sideBar?.ReplaceTracepointList(tracepoints);
                Version = version;
            }
        }
        public TracepointsSideBar AttachSideBar(TracepointsSideBar newSideBar)
        {
            lock (this)
            {
                sideBar = newSideBar;
                // Tracepoints may still be null here when lookup created the entry before any
                // reload filled it.
                newSideBar?.ReplaceTracepointList(tracepoints);
                return newSideBar;
            }
        }
    }
    public bool ShowSideBars
    {
        get => IsConfiguring ? AppHost.ActionRunner.Settings.Tracing.ShowSideBarsWhenConfiguring : AppHost.ActionRunner.Settings.Tracing.ShowSideBarsWhenTracing;
        set
        {
            if (IsConfiguring) AppHost.ActionRunner.Settings.Tracing.ShowSideBarsWhenConfiguring = value;
            else AppHost.ActionRunner.Settings.Tracing.ShowSideBarsWhenTracing = value;
            // Settings are saved before the registration is re-evaluated, since the changed flag
            // may now call for a different state.
            AppHost.ActionRunner.Settings.Save();
            UpdateSideBarRegistration();
        }
    }
    public bool SuspendSideBars
    {
        get => suspended;
        set
        {
            suspended = value;
            UpdateSideBarRegistration();
        }
    }
    public bool IsConfiguring => session is ConfigurationSession;
    public IDocumentView LookupItem(string path)
    {
        if (path == null) return null;
        SideBarEntry entry;
        lock (entries)
            entry = entries.GetOrInsertNew(FileKey.e(path));
        // Each lookup builds a fresh side bar that replaces the previous one on the entry, so
        // FindSideBar returns the latest.
        return entry.AttachSideBar(new TracepointsSideBar(session, path));
    }
    public TracepointsSideBar FindSideBar(string path)
    {
        SideBarEntry entry;
        lock (entries)
            entry = entries.GetOrDefault(FileKey.e(path));
        return entry?.SideBar;
    }
    public void Dispose() => ActionDisposable.DisposeAndClear(ref registration);
    void UpdateSideBarRegistration()
    {
        var shouldShow = ShowSideBars && !suspended;
        // Returns early when the desired state already matches, which avoids registering twice.
        if (shouldShow == (registration != null)) return;
        if (!shouldShow) ActionDisposable.DisposeAndClear(ref registration);
        else
            registration = AppHost.ActionRunner.i_2?.r_2?.f_2(this);
    }
    public void ReloadTracepoints(TracepointGroup[] a)
    {
        var tracepointsByFile = new Dictionary<string, List<MappedTracepoint>>();
        foreach (var t in a.EnsureNotNull())
        {
            // Only the first matching physical tracepoint decides the file; groups with none are
            // skipped.
            var pt = t?.i1?.FirstOrDefault(physical => physical.SourceLocation.b);
            if (pt == null) continue;
            tracepointsByFile.GetOrInsertNew(pt.SourceLocation.c).Add(new MappedTracepoint(t, pt));
        }
        lock (entries)
        {
            var version = ++generation;
            foreach (var kv in tracepointsByFile)
            {
                kv.Value.Sort((left, right) => left.LineNumber.CompareTo(right.LineNumber));
                entries.GetOrInsertNew(FileKey.e(kv.Key)).SetTracepoints(kv.Value.ToArray(), version);
            }

            var empty = new MappedTracepoint[0];
            // An entry still holding an older version lost all its tracepoints, for example
            // version 3 after reload 4. It receives an empty array, so its side bar is cleared but
            // the entry is kept.
            foreach (var kv in entries.Values)
                if (kv.Version != version)
                    kv.SetTracepoints(empty, version);
        }
    }
}
