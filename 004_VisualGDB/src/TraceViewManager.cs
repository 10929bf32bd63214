/*
 * Prepares and tears down the manager's indexing state. Initialize builds the views, the key index
 * collection and one indexer per stored field, numbering fields from 1. QueueIndexing starts or
 * reschedules the background indexing thread and queues completion callbacks. WriteIndexData stops
 * that thread, detaches the storage and stream, appends each pending index block to the output and
 * returns the data to be saved. The indexer list, generation, stop flag and callbacks are shared
 * with the indexing thread under _lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MeldeTia.Tools;
using ZalmeZa.Debugging.Tracing;
using ZalmeZa.FileFormats.TraceFiles;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

partial class TraceViewManager
{
    e41 _storage;
    bool _hasChanges;
    StatusReport _indexingStatus;

    public void QueueIndexing(Action callback = null)
    {
        bool alreadyIndexed = false;
        lock (_lock)
        {
            // A null indexer list is treated like one with nothing pending, so the callback runs
            // at once on the caller's thread, outside the lock.
            if (_indexers?.Any(indexer => indexer.HasData) != true)
                alreadyIndexed = true;
            else
            {
                // Bumping the generation makes a running indexing thread do another pass instead
                // of exiting, so fields added mid-run still get indexed.
                _indexingGeneration++;
                _stopRequested = false;
                if (callback != null)
                    _pendingCallbacks.Add(callback);
                if (_indexingThread == null)
                {
                    _indexingThread = new Thread(IndexingThreadBody);
                    _indexingThread.Start();
                }
            }
        }

        if (alreadyIndexed)
            callback?.Invoke();
    }

    #region Implementing ITraceDataViewManager

    public ITraceDataView[] Views => _views?.ToArray();

    public bool HasChanges
    {
        get => _hasChanges;
        private set => _hasChanges = value;
    }

    public bool HasViews => !_views.IsNullOrEmpty() || _keyIndexes != null;

    public StatusReport IndexingStatus
    {
        get => _indexingStatus;
        // Also assigned from the indexing thread, so listeners may be notified off the UI thread.
        private set
        {
            _indexingStatus = value;
            OnPropertyChanged(nameof(IndexingStatus));
        }
    }

    private TraceFieldReference GetFieldReference(int number)
    {
        // Field numbers are 1-based, so number 1 maps to _indexers[0]; a null list or null TryGet
        // result gives the default reference.
        return (_indexers?.TryGet(number - 1)?.FieldReference).GetValueOrDefault();
    }

    public ITraceDataView CreateNewDataView(TraceDataViewKind kind)
    {
        DataView view = new DataView(this, new TraceDataView {Name = "NewView", ViewKind = kind, UniqueID = _nextViewID++}, true);
        _views.Add(view);
        OnPropertyChanged(nameof(Views));
        return view;
    }

    public ITraceIndexCollection ProvideKeyIndexCollection()
    {
        return _keyIndexes ?? (_keyIndexes = new IndexCollection(this, new TraceIndexCollection(), true));
    }
    #endregion

    #region Private indexing stuff
    HashSet<PersistentTracepointLocation> _tracepointLocations;
    TracepointGroup[] _knownTracepoints;
    private bool IsTracepointPresent(PersistentTracepointLocation location)
    {
        var tracepoints = Session?.Tracepoints?.AllTracepoints;
        // Compared by reference: the location set is rebuilt only when the session hands out a
        // different tracepoint array.
        if (tracepoints != null && tracepoints != _knownTracepoints)
        {
            _tracepointLocations = Session?.Tracepoints?.AllTracepoints.Select(tracepoint => tracepoint.e_4).ToHashSet();
            _knownTracepoints = tracepoints;
        }

        return _tracepointLocations?.Contains(location) == true;
    }

    #endregion

    public void Initialize(e41 storage, Func<int, ITraceEvent> eventProvider, TraceDataView[] views, TraceIndexCollection keyIndexes, IndexedTraceField[] indexedFields, Stream dataStream)
    {
        _storage = storage;
        _eventProvider = eventProvider;
        _dataStream = dataStream;
        _views = views.EnsureNotNull().WhereNotNull().Select(CreateView).ToList();
        if (keyIndexes != null)
            _keyIndexes = new IndexCollection(this, keyIndexes, true);
        else
            _keyIndexes = null;
        // New views get IDs above the highest loaded one, which keeps the "view" + ID strings used
        // by LocateViewByUniqueID distinct.
        _nextViewID = _views.MaxOrDefault(view => view.UniqueID2).GetValueOrDefault() + 1;
        _indexers            = new List<FieldIndexer>();
        foreach (var field in indexedFields.EnsureNotNull())
            _indexers.Add(new FieldIndexer(this, field));
        _fieldNumbers        = new Dictionary<TraceFieldReference.KeyData, int>();
        _indexedDataItemIDs  = new HashSet<string>();
        for (int i = 0; i < _indexers.Count; i++)
            _fieldNumbers[_indexers[i].FieldReference.Key] = i + 1;
        _searchFlagsOutdated = true;
    }

    public void WriteIndexData(Stream stream, ref long size, ref TraceDataView[] views, ref TraceIndexCollection keyIndexes, ref IndexedTraceField[] indexedFields)
    {
        Thread thread;
        // Rechecks after each join in case indexing was queued again meanwhile; only with no
        // thread running are the stream and storage detached, after which GetFieldNumber throws.
        while (true)
        {
            lock (_lock)
            {
                thread = _indexingThread;
                if (thread == null)
                {
                    _dataStream = null;
                    _storage    = null;
                    break;
                }
            }
            
            StopIndexing();
            thread.Join();
        }

        // Skips size bytes already written, then each pending indexer appends its block and
        // records its offset relative to startingFrom. E.g. startingFrom 100, size 40, one 24-byte
        // block: it is written at 140, the stored offset-plus-one is 41, and size becomes 64.
        long startingFrom = stream.Position;
        stream.Seek(size, SeekOrigin.Current);
        foreach (FieldIndexer indexer in _indexers.EnsureNotNull()) indexer.SetOffset(stream, startingFrom);
        size          = stream.Position - startingFrom;
        views         = _views.ArraySelect(view => view.ToTraceDataView());
        keyIndexes    = _keyIndexes?.ToTraceIndexCollection();
        indexedFields = _indexers?.ArraySelect(indexer => indexer.GetIndexedField());
    }

    private DataView CreateView(TraceDataView view)
    {
        return new DataView(this, view);
    }
}
