/*
 * Looks for a translation unit that includes request.FilePath, or wraps a unit that is already
 * known. A search first waits for the session to finish preparing, then tests
 * request.LastActiveUnit, then tests each candidate from the session's file table. It stops at the
 * first ContainsFile result, refreshes that unit when session.AutoUpdate is on and caches it with
 * CacheMapping. If nothing matches and request.CreateIfNotFound is set, Run builds a new unit
 * instead. Start runs the search inline or on a new thread, CancelSearch signals the thread and
 * then joins or aborts it, and TryGetResult waits for and returns the outcome.
 */
using System;
using System.Linq;
using System.Threading;
using ZalmeZa;

/// <summary>
/// Searches for a translation unit that includes request.FilePath. It can run on a worker thread,
/// publishes progress under syncRoot and is cancelled through a manual-reset event.
/// </summary>
public class TranslationUnitLocator : DisposableBase
{
    /// <summary>
    /// Stays default until a search succeeds or a unit is created; TryGetResult treats a null Path
    /// as no result.
    /// </summary>
    private FileHandle result;
    /// <summary>
    /// Set only by the wrapping constructor and by synchronous Start, and a threaded search leaves
    /// it false. It guards every read of thread, which stays null in those two cases.
    /// </summary>
    private bool completed;
    private readonly CppSession session;
    private Thread thread;
    private SearchProgress progress;
    private EventWaitHandle cancelEvent;
    private readonly LookupRequest request;
    /// <summary>
    /// Set only by the wrapping constructor; locators built for a search leave it false.
    /// </summary>
    private bool keepLocal;
    /// <summary>
    /// Guards progress, a four-field struct, so readers never see a mix of two updates.
    /// </summary>
    private object syncRoot = new object();

    /// <summary>
    /// Wraps a known unit. No session, thread or cancel event is created, so Start must not be
    /// called on this instance.
    /// </summary>
    internal TranslationUnitLocator(FileHandle tu, bool keepLocal)
    {
        result = tu;
        completed = true;
        this.keepLocal = keepLocal;
    }

    public enum SearchStage
    {
        Idle,
        Starting,
        QueryingFileTable,
        CheckingFile,
        Completed,
    }

    [Serializable]
    public struct SearchProgress
    {
        public readonly SearchStage Stage;
        public readonly string Path;
        public readonly int Index;
        public readonly int Total;

        internal SearchProgress(SearchStage stage, string path = null, int index = 0, int total = 0)
        {
            this.Stage = stage;
            this.Path = path;
            this.Index = index;
            this.Total = total;
        }
    }

    public SearchProgress Progress
    {
        get
        {
            // Returns a copy of the struct taken under the lock.
            lock (syncRoot)
                return progress;
        }
    }

    private bool FindMatchingUnit()
    {
        try
        {
            lock (syncRoot)
                progress = new SearchProgress(SearchStage.Starting);
            if (session.Verbose)
                session.Log("Searching for a TU that uses " + request.FilePath + "...");
            session.Prepare();
            // Polls until HasOption(500) is true and checks the cancel event on each pass without
            // blocking. While waiting, statistics with g set are published as Starting progress,
            // with a, d and c used as path, index and total.
            while (!session.HasOption(500))
            {
                // The manual-reset event stays signalled once set, so every later check also sees
                // the cancel.
                if (cancelEvent.WaitOne(0))
                    return false;
                var statistics = session.GetStatistics();
                if (statistics.g)
                    lock (syncRoot)
                        progress = new SearchProgress(SearchStage.Starting, statistics.a, statistics.d, statistics.c);
            }

            // The last active unit is tried before the file table is queried, and a hit here skips
            // the query entirely.
            if (request.LastActiveUnit.IsValid)
            {
                if (session.Verbose) session.Log(string.Format("Checking last active TU: {0}", request.LastActiveUnit));
                lock (syncRoot) progress = new SearchProgress(SearchStage.CheckingFile, request.LastActiveUnit.Path);
                var lastResult = session.CheckInclusion(request.LastActiveUnit, request.FilePath, false);
                if (session.Verbose) session.Log(string.Format("Inclusion check result for {0} => {1}: {2}", request.LastActiveUnit, request.FilePath, lastResult));
                if (lastResult == CppEngine.InclusionCheckResult.ContainsFile)
                {
                    result = RefreshIfNeeded(request.LastActiveUnit);
                    // Passes the last active unit both as the found unit and as the previous one.
                    session.CacheMapping(request.FilePath, request.LastActiveUnit, request.LastActiveUnit);
                    lock (syncRoot) progress = new SearchProgress(SearchStage.Completed);
                    return true;
                }
            }

            lock (syncRoot)
                progress = new SearchProgress(SearchStage.QueryingFileTable);
            if (session.Verbose)
                session.Log("Querying global file table for sources including " + request.FilePath + "...");
            // A null or empty array skips straight to the not-found return.
            var candidates = session.GetFileEntries(request.FilePath, session.Verbose);
            if (candidates != null && candidates.Length > 0)
            {
                if (session.Verbose)
                    session.Log(string.Format("Found {0} files potentially including {1}.", candidates.Length, request.FilePath));
                for (int index = 0; index < candidates.Length; index++)
                {
                    if (cancelEvent.WaitOne(0, false))
                        return false;
                    // Index is zero-based, so checking the second of three candidates publishes
                    // Index 1 and Total 3.
                    lock (syncRoot)
                        progress = new SearchProgress(SearchStage.CheckingFile, candidates[index].Key.Path, index, candidates.Length);
                    if (session.Verbose)
                        session.Log(string.Format("Checking if {0} includes {1}...", candidates[index].Key, request.FilePath));
                    // The last active unit passes false here, while candidates use request.LoadPchData.
                    var checkResult = session.CheckInclusion(candidates[index].Key, request.FilePath, request.LoadPchData);
                    if (session.Verbose)
                        session.Log(string.Format("Inclusion check result for {0} => {1}: {2}", candidates[index].Key, request.FilePath, checkResult));
                    if (checkResult == CppEngine.InclusionCheckResult.ContainsFile)
                    {
                        if (session.Verbose)
                            session.Log("Found a TU including " + request.FilePath + ".");
                        result = RefreshIfNeeded(candidates[index].Key);
                        session.CacheMapping(request.FilePath, candidates[index].Key, request.LastActiveUnit);
                        lock (syncRoot)
                            progress = new SearchProgress(SearchStage.Completed);
                        return true;
                    }
                }
            }
            else if (session.Verbose)
                session.Log("No files fincluding " + request.FilePath + " found.");

            if (session.Verbose)
                session.Log("No matching TU found for " + request.FilePath + ".");
            return false;
        }
        catch (Exception ex)
        {
            // Any exception is logged only in verbose mode and returned as false, which Run
            // handles like an unsuccessful search.
            if (session.Verbose)
                session.Log("Exception while trying to locate a matching TU: " + ex.ToString());
            return false;
        }
    }


    /// <summary>
    /// With AutoUpdate on, the found unit is passed to RefreshUnit with a null context; otherwise
    /// it is returned unchanged.
    /// </summary>
    private FileHandle RefreshIfNeeded(FileHandle unit) => session.AutoUpdate ? session.RefreshUnit(request.FilePath, unit, null) : unit;

    /// <summary>
    /// Only this constructor creates the cancel event that FindMatchingUnit polls.
    /// </summary>
    internal TranslationUnitLocator(CppSession engine, LookupRequest request)
    {
        session = engine;
        cancelEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        this.request = request;
    }

    internal void Start(bool synchronous)
    {
        // Synchronous mode runs on the caller's thread and marks completion. Threaded mode leaves
        // completed false, so later calls rely on thread.Join and IsAlive.
        if (synchronous)
        {
            Run();
            completed = true;
        }
        else
        {
            thread = new Thread(Run);
            thread.Start();
        }
    }

    public void CancelSearch(int timeout)
    {
        // Returns at once for wrapped or synchronous locators. Otherwise it signals the event,
        // which FindMatchingUnit checks between steps, and aborts the thread if it has not ended
        // within timeout milliseconds.
        if (completed)
            return;
        cancelEvent.Set();
        if (!thread.Join(timeout))
            thread.Abort();
    }

    private void Run()
    {
        // When the search fails and request.CreateIfNotFound is set, a fresh unit is built with request.Context instead
        // of returning nothing.
        if (!FindMatchingUnit() && request.CreateIfNotFound)
            result = session.RefreshUnit(request.FilePath, default(FileHandle), request.Context);
        // A cancelled search also returns false from FindMatchingUnit, so the creation step above
        // still runs when CreateIfNotFound is set. Completed is published on every path that
        // leaves Run normally.
        lock (syncRoot)
            progress = new SearchProgress(SearchStage.Completed);
    }

    /// <summary>
    /// For wrapped and synchronous locators, completed short-circuits before the null thread is
    /// read.
    /// </summary>
    public bool IsRunning => !completed && thread.IsAlive;

    /// <summary>
    /// Returns false on timeout with a default unit. After completion it is true only when the
    /// unit's Path is non-null; isLocal is always the constructor flag.
    /// </summary>
    public bool TryGetResult(int timeout, out FileHandle unit, out bool isLocal)
    {
        isLocal = keepLocal;
        // Join returns at once on a finished thread, so repeated calls after a threaded search do
        // not wait. Once Join succeeds, Run has finished, so result holds either the found unit or
        // the created one.
        if (!completed && !this.thread.Join(timeout))
        {
            unit = default(FileHandle);
            return false;
        }
        unit = result;
        return result.Path != null;
    }
}
