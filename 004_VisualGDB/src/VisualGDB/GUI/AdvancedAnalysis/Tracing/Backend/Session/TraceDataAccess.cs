/*
 * Keeps an in-memory map of tracepoint records keyed by location. It is filled either from a
 * tracepoint collection XML file under a "tracing" folder of the cache directory, or, when given a
 * parameter set with a file name, from that exported set, in which case neither file path is set.
 * Preferences are loaded into and saved from the Journal object. Reload compares file timestamps
 * with those taken at the last load or save and reloads only what differs, raising Changed. Every
 * read or write of the map locks on the dictionary itself.
 */
using BSPEngine;
using MeldeTia.Tools;
using ZalmeZa.Debugging.Tracing;
using ZalmeZa.FileFormats.TraceFiles;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class TracepointCache
{
    public readonly ITraceLogSink Journal;
    public readonly string CacheDirectory;
    public readonly string ReportDirectory;
    public readonly string TracingDirectory;
    /// <summary>
    /// Stays null when the cache is built from an exported set, which is why LoadTracepoints and
    /// LoadPreferences test for null.
    /// </summary>
    readonly string TracepointCollectionFile;
    readonly string TracepointPreferencesFile;
    /// <summary>
    /// Set by ApplyEntries, SetCache and ShiftLines. Save writes the collection file only while
    /// this is true.
    /// </summary>
    bool HasModifications;
    /// <summary>
    /// While true, Save does not write the collection, so a file that could not be parsed is not
    /// overwritten with a partial map.
    /// </summary>
    bool TracepointsLoadFailed;
    public RefreshState State;
    /// <summary>
    /// Taken at load and after Save, so Reload sees only writes made outside this object.
    /// </summary>
    DateTime TracepointsTimestamp, PreferencesTimestamp;

    public void Reload()
    {
        bool TracepointsModified = false, PreferencesModified = false;

        // Comparing against the stored timestamp picks up edits made outside this object; the
        // cache's own Save refreshes the timestamp, so it does not trigger a reload.
        if (TracepointsTimestamp != Cleaner.GetLastWriteTimeOrDefault(TracepointCollectionFile))
        {
            TracepointsModified = true;
            // Clearing and reloading under the same lock stops readers from seeing a half-filled
            // map. If loading fails, the map stays empty and TracepointsLoadFailed blocks Save.
            lock (KnownTracepoints)
            {
                KnownTracepoints.Clear();
                LoadTracepoints();
            }
        }

        if (PreferencesTimestamp != Cleaner.GetLastWriteTimeOrDefault(TracepointPreferencesFile))
        {
            PreferencesModified = true;
            LoadPreferences();
        }

        // Fires only when at least one file changed, and the flags say which.
        if (TracepointsModified || PreferencesModified)
            Changed?.Invoke(this, new TracingChangedEventArgs(TracepointsModified, PreferencesModified));
    }

    public class TracingChangedEventArgs : EventArgs
    {
        public bool TracepointsChanged;
        public bool PreferencesChanged;

        public TracingChangedEventArgs(bool tracepointsChanged, bool preferencesChanged)
        {
            TracepointsChanged = tracepointsChanged;
            PreferencesChanged = preferencesChanged;
        }
    }

    public event EventHandler<TracingChangedEventArgs> Changed;
    public readonly ISettingsSource SettingsSource = new ISettingsSource();
    public readonly TracingOptions Options = new TracingOptions();
    /// <summary>
    /// The dictionary doubles as the lock object for all map access.
    /// </summary>
    Dictionary<PersistentTracepointLocation, PersistentTracepointCollection.TracepointRecord> KnownTracepoints = new Dictionary<PersistentTracepointLocation, PersistentTracepointCollection.TracepointRecord>();

    public TracepointCache(string reportDirectory, string cacheDirectory, TracingParameterSet constantSource = null)
    {
        ReportDirectory = reportDirectory;
        CacheDirectory = cacheDirectory;
        TracingDirectory = Path.Combine(cacheDirectory, "tracing");
        Journal = new ITraceLogSink();
        Options = new TracingOptions();
        ConstantSource = constantSource;

        // In exported mode the tracepoints come from the set's file and the method returns early,
        // leaving both file paths null.
        if (constantSource != null && constantSource.FileName != null)
        {
            foreach (var tracepoint in XmlTools.LoadObject<ExportedTracepointSet>(constantSource.FileName).Tracepoints)
                KnownTracepoints[tracepoint.Tracepoint.Location] = tracepoint;

            return;
        }

        TracepointCollectionFile = Path.Combine(TracingDirectory, "tracepoints.xml");
        TracepointPreferencesFile = Path.Combine(TracingDirectory, "traceprefs.xml");

        LoadTracepoints();
        LoadPreferences();
    }

    public string ExportedName
    {
        get 
        { 
            return ConstantSource?.Name; 
        }
    }

    public string ExportedDescription
    {
        get
        {
            return ConstantSource?.Description;
        }
    }

    readonly TracingParameterSet ConstantSource;

    void LoadPreferences()
    {
        if (TracepointPreferencesFile != null && File.Exists(TracepointPreferencesFile))
        {
            try
            {
                // The timestamp is recorded before parsing, so a file that fails to parse is not
                // retried by Reload until it changes again.
                PreferencesTimestamp = Cleaner.GetLastWriteTimeOrDefault(TracepointPreferencesFile);
                Journal.Load(TracepointPreferencesFile);
            }
            catch
            {
            }
        }
    }

    void LoadTracepoints()
    {
        // The flag is reset on each load, so a later good load re-enables saving.
        TracepointsLoadFailed = false;
        if (TracepointCollectionFile != null && File.Exists(TracepointCollectionFile))
        {
            try
            {
                TracepointsTimestamp = Cleaner.GetLastWriteTimeOrDefault(TracepointCollectionFile);
                var tps = XmlTools.LoadObject<PersistentTracepointCollection>(TracepointCollectionFile).Tracepoints.EnsureNotNull();
                // The indexer overwrites, so if two entries share a location, the later one wins.
                foreach (var loc in tps)
                    KnownTracepoints[loc.Tracepoint.Location] = loc;
            }
            catch
            {
                TracepointsLoadFailed = true;
            }
        }
    }

    public bool HasActiveTracepoints
    {
        get
        {
            // Uses the Tracepoints snapshot, so the predicate runs outside the lock.
            return Tracepoints.Any(t => t.State != TracepointState.Disabled);
        }
    }

    public PersistentTracepoint[] Tracepoints
    {
        get
        {
            lock (KnownTracepoints)
            {
                // The array is built while the lock is held, so callers can iterate it without
                // locking.
                return KnownTracepoints.Values.ArraySelect(k => k.Tracepoint);
            }
        }
    }

    public TracepointEntry[] Entries
    {
        get
        {
            lock (KnownTracepoints)
            {
                return KnownTracepoints.Values.ArraySelect(k => new TracepointEntry(k.Tracepoint, k.Cache));
            }
        }
    }

    public PersistentTracepoint GetTracepoint(PersistentTracepointLocation id)
    {
        lock (KnownTracepoints)
            return KnownTracepoints.GetOrDefault(id)?.Tracepoint ?? new PersistentTracepoint(id,TracepointState.Disabled, null);
    }

    public bool Contains(PersistentTracepointLocation id)
    {
        lock (KnownTracepoints)
            return KnownTracepoints.ContainsKey(id);
    }

    public PersistentTracepoint[] ApplyTracepoints(bool writeChanges, TracepointFolder receiver, params PersistentTracepoint[] tracepoints)
    {
        // The default cache info has a null UserFriendlyName, so ApplyEntries keeps any cache
        // already stored for these locations.
        return ApplyEntries(writeChanges, receiver, tracepoints.ArraySelect(t => new TracepointEntry(t, default(CachedTracepointInfo))));
    }

    public PersistentTracepoint[] ApplyEntries(bool writeChanges, TracepointFolder receiver, params TracepointEntry[] tracepoints)
    {
        var ret = new List<PersistentTracepoint>();

        lock (KnownTracepoints)
        {
            foreach (var cloc in tracepoints)
            {
                var tp = cloc.Tracepoint;

                PersistentTracepointCollection.TracepointRecord oldConf;
                bool modified;

                // A known location counts as modified when its settings differ. A new one counts
                // only if it is enabled or configured; a new, disabled, unconfigured tracepoint is
                // skipped and never stored.
                if (KnownTracepoints.TryGetValue(tp.Location, out oldConf) && oldConf != null)
                    modified = !PersistentTracepoint.AreSettingsEquivalent(tp, oldConf.Tracepoint);
                else
                    modified = tp.State != TracepointState.Disabled || !tp.Configuration.IsNullOrEmpty();

                if (!modified)
                    continue;

                // Changed tracepoints are returned even when writeChanges is false, so callers can
                // learn what would change without storing it.
                ret.Add(tp);

                if (!writeChanges)
                    continue;

                // The receiver is told only on a transition from absent or disabled to a
                // non-disabled state, and before the record is replaced.
                if ((oldConf == null || oldConf.Tracepoint.State == TracepointState.Disabled) && tp.State != TracepointState.Disabled)
                    receiver?.EnableTracepoints(false, new[]{tp.Location});

                if (oldConf == null)
                    KnownTracepoints[tp.Location] = oldConf = new PersistentTracepointCollection.TracepointRecord();

                oldConf.Tracepoint = tp;
                // The cache is copied only when the entry carries a name, so entries without cache
                // info do not erase the stored one.
                if (cloc.Cache.UserFriendlyName != null)
                    oldConf.Cache = cloc.Cache;
                HasModifications = true;
            }
        }

        return ret.ToArray();
    }

    public void Save()
    {
        if (HasModifications && !TracepointsLoadFailed)
        {
            // Creates the tracing folder in case nothing has been saved yet. The records are
            // copied under the lock and serialized after it is released.
            Directory.CreateDirectory(TracingDirectory);

            PersistentTracepointCollection.TracepointRecord[] tracepoints;
            lock (KnownTracepoints)
                tracepoints = KnownTracepoints.Values.ToArray();
            
            var coll = new PersistentTracepointCollection()
            {
                Tracepoints = tracepoints,
            };

            XmlTools.SaveObject(coll, TracepointCollectionFile);
            // Refreshing the timestamp after our own write keeps the next Reload from treating it
            // as an outside change.
            TracepointsTimestamp = Cleaner.GetLastWriteTimeOrDefault(TracepointCollectionFile);
        }

        Journal.Save(TracepointPreferencesFile);
        PreferencesTimestamp = Cleaner.GetLastWriteTimeOrDefault(TracepointPreferencesFile);
    }

    internal static TracepointCache CreateFromProject(PathSegments project, string generalCacheDirectory)
    {
        AppHost.ActionRunner.ActiveSession?.EnterFunction();
        // Output directory first, then the general cache directory; the report folder prefers the
        // project cache directory. Tracing parameters from the IDE info may put the cache in
        // exported mode.
        string cacheDirectory = ((ProjectContext4)project).OutputDirectory ?? generalCacheDirectory ?? throw new Exception("Failed to determine cache directory");
        var data = new TracepointCache(Path.Combine(((ProjectContext4)project).CacheDirectory ?? ((ProjectContext4)project).OutputDirectory ?? generalCacheDirectory ?? throw new Exception("Failed to determine report directory"), "TraceReports"), cacheDirectory,
            (((ProjectContext4)project).IdeInfo as IDELevelProjectInfoForDebugging)?.TracingParameters);
        return data;
    }

    internal static TracepointCache CreateFromSettings(VisualGDBProjectSettings2 project, IDELevelProjectInfoForBuilding info, string generalCacheDirectory)
    {
        AppHost.ActionRunner.ActiveSession?.EnterFunction();
        // Here the report folder is "TraceReports" next to the saved settings file, and no
        // exported set is passed.
        string cacheDirectory = ProjectContext4.GetOutputDirectory(project, info, true) ?? generalCacheDirectory ?? throw new Exception("Failed to determine cache directory");
        var data = new TracepointCache(
            Path.Combine(NativePath.GetDirectoryPart(project.SavedFileName) ?? generalCacheDirectory ?? throw new Exception("Failed to determine report directory"), "TraceReports"),
            cacheDirectory);
        return data;
    }

    public void SetCache(PersistentTracepointLocation tracepoint, CachedTracepointInfo cache)
    {
        lock (KnownTracepoints)
            if (KnownTracepoints.TryGetValue(tracepoint, out var t) && !t.Cache.Equals(cache))
            {
                t.Cache = cache;
                HasModifications = true;
            }
    }

    public CachedTracepointInfo GetCache(PersistentTracepointLocation tracepoint)
    {
        lock (KnownTracepoints)
            return KnownTracepoints.GetOrDefault(tracepoint)?.Cache ?? default(CachedTracepointInfo);
    }

    public bool ShiftLines(string sourceFile, EditorDocument[] updates)
    {
        // A null file or an empty update list returns false without touching the map.
        if (sourceFile == null || updates.IsNullOrEmpty())
            return false;

        bool updated = false;
        lock (KnownTracepoints)
        {
            var untracked = new Dictionary<PersistentTracepointLocation, PersistentTracepointCollection.TracepointRecord>();
            foreach (var record in KnownTracepoints)
            {
                // The cached line is passed by ref through each update in order.
                if (PathUtil.PathsEqual(record.Value.Cache.FileName, sourceFile))
                {
                    foreach (var update in updates)
                        update.Updater(ref record.Value.Cache.Line);
                }

                if (TraceableFunctionGroup.TryParseLocation(record.Value.Tracepoint.Location, out var dl, out var fid) && PathUtil.PathsEqual(dl.FileName, sourceFile))
                {
                    int col = dl.Line - 1;
                    foreach (var update in updates)
                        update.Updater(ref col);

                    // A negative line means the tracepoint's line is gone. A null marker schedules
                    // the record for removal under its old key.
                    if (col < 0)
                    {
                        untracked[record.Key] = null;
                        continue;
                    }
                    
                    // A moved tracepoint gets a new location, so it must be re-keyed. Changes are
                    // collected in untracked because the dictionary cannot be changed while it is
                    // being enumerated.
                    if (col != dl.Line - 1)
                    {
                        var updatedLocation = TraceableFunctionGroup.CreateLocation(dl.WithLine(col + 1), fid);
                        record.Value.Tracepoint.Location = updatedLocation;
                        untracked[record.Key] = record.Value;
                    }
                }
            }

            if (untracked.Count > 0)
            {
                // All old keys are removed before any new ones are added, so a tracepoint moved
                // onto another moved one's old key is not deleted by that removal.
                foreach (var x in untracked)
                    KnownTracepoints.Remove(x.Key);
                foreach (var x in untracked)
                {
                    if (x.Value != null)
                        KnownTracepoints[x.Value.Tracepoint.Location] = x.Value;
                }

                updated = true;
                // Journal customizations are re-keyed from old to new locations. Removed
                // tracepoints map to the default location.
                Journal.UpdateCustomizationKeys(untracked.ToOverridingDictionary(t => t.Key, t => t.Value == null ? default(PersistentTracepointLocation) : t.Value.Tracepoint.Location));
            }
        }
        
        if (updated)
            HasModifications = true;
        return updated;
    }

    public struct TracepointEntry
    {
        public readonly PersistentTracepoint Tracepoint;
        public readonly CachedTracepointInfo Cache;

        public TracepointEntry(PersistentTracepoint tracepoint, CachedTracepointInfo cache)
        {
            Tracepoint = tracepoint;
            Cache = cache;
        }

        public override string ToString()
        {
            // Falls back to the raw location ID when there is no cached name.
            var name = Cache.UserFriendlyName ?? Tracepoint.Location.LocationID;
            return string.Format("{0}: {1}", name, Tracepoint.State);
        }
    }

    public struct RefreshState
    {
        public bool IsDirty;
    }
}
