/*
 * Runs indexing on a background thread. Each pass snapshots the generation and the indexers with
 * pending data under _lock, then hands them to d82.d with a progress callback that updates
 * IndexingStatus and returns false once a stop is requested. When that call returns true and
 * _storage.j_2 is true, those indexers are marked for finalizing.
 */
using System;
using System.Threading;
using MeldeTia.Tools;

partial class TraceViewManager
{
    bool _stopRequested;
    Thread _indexingThread;
    int _indexingGeneration;

    void RunCallbacks(Action[] callbacks)
    {
        // Each callback's exception is swallowed so later callbacks still run.
        foreach (var action in callbacks)
        {
            try
            {action();}
            // ReSharper disable once EmptyGeneralCatchClause
            catch { }
        }
    }

    private void IndexingThreadBody()
    {
        try
        {
            while (true)
            {
                int generation;
                FieldIndexer[] pending;
                lock (_lock)
                {
                    generation = _indexingGeneration;
                    pending = _indexers.ArrayWhere(indexer => indexer.HasData);
                }

                bool completed = d82.d(_storage, pending, (done, total) =>
                {
                    IndexingStatus = new StatusReport(string.Format("Indexing event #{0}/{1}", done, total), (double) done / (double) total);
                    return !_stopRequested;
                });

                if (completed)
                {
                    if (_storage?.j_2 == true)
                    {
                        foreach (var indexer in pending)
                        {
                            indexer.MarkFinalizing();
                        }
                    }
                }

                lock (_lock)
                {
                    // A QueueIndexing call during the pass changes the generation, so the loop
                    // runs again unless a stop was requested; on exit the thread, stop flag and
                    // status are reset and queued callbacks go to AppHost.Invoke.
                    if (generation == _indexingGeneration || _stopRequested)
                    {
                        _indexingThread = null;
                        _stopRequested  = false;
                        IndexingStatus  = null;
                        var callbacks   = _pendingCallbacks.ToArray();
                        _pendingCallbacks.Clear();

                        if (callbacks.Length != 0)
                            AppHost.Invoke(() => RunCallbacks(callbacks));
                        IndexingCompleted?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // On failure the thread is cleared and the status carries the exception; queued
            // callbacks stay queued.
            Diagnostics2.Log.Error(exception, "failed to index trace data");
            lock (_lock)
                _indexingThread = null;
            IndexingStatus = new StatusReport(exception);
        }
    }
}
