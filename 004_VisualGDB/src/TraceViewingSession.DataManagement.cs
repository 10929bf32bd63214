/*
 * Reads the per-field indexes back into table rows and keeps the editable index and view
 * structures that refer to them. Each traced field gets a FieldIndexer, identified by a 1-based
 * field number, that buffers records of a value (or a 4-byte offset into the event data) followed
 * by the event's serial number, and later writes them into the saved data block. IndexCollection
 * with its TraceIndexEntry and IndexFieldEntry children wraps the serializable index descriptions
 * and refers to fields only by number; DataView is an IndexCollection backed by a saved view.
 * LoadData opens a FieldCursor per referenced field and merges them by event number into rows with
 * one cell per requested index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using ZalmeZa.FileFormats.TraceFiles;
using MeldeTia.Tools;
using ZalmeZa.Debugging.Tracing;
using VisualGDB;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Formatting;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

public partial class TraceViewManager : ObservableBase, ITraceDataViewManager, INotifyPropertyChanged, SymbolResolver, TraceSerializationContext
{
    IndexCollection _keyIndexes;
    List<FieldIndexer> _indexers;
    Dictionary<TraceFieldReference.KeyData, int> _fieldNumbers;
    HashSet<string> _indexedDataItemIDs;
    bool _searchFlagsOutdated;
    Func<int, ITraceEvent> _eventProvider;
    Stream _dataStream;
    List<DataView> _views;
    int _nextViewID;
    public string SearchPrefix;
    object _lock = new object();
    List<Action> _pendingCallbacks = new List<Action>();
    object _streamLock = new object();

    public void ReindexDataIfNeeded(){QueueIndexing();}
    public event EventHandler IndexingCompleted;

    /// <summary>
    /// Merges the cursors by event number: with cursor A at events 3 and 7 and B at 5 and 7, rows
    /// come out for 3, 5 and 7, and at 7 both fill the same row. Events the provider can't return
    /// are skipped for every cursor.
    /// </summary>
    public IndexedTraceDataRow[] LoadData(TraceIndex2[] indexes)
    {
        var rows = new List<IndexedTraceDataRow>();
        FieldCursor[] cursors;
        lock (_lock)
        {
            // One cursor per field number, shared by all columns (indexes) that show that field;
            // built under _lock because the indexer list is shared with the indexing thread.
            var cursorsByField = new FieldCursor[_indexers.Count];
            for (int column = 0; column < indexes.Length; ++column)
            foreach (var field in indexes[column].Fields.EnsureNotNull().OfType<IndexFieldEntry>())
            {
                if (!field.IsEnabled) continue;
                int fieldIndex = field.Index - 1;
                // Disabled fields and numbers with no indexer are left out of the result.
                var indexer = _indexers.TryGet(fieldIndex);
                if (indexer == null)
                    continue;
                if (cursorsByField[fieldIndex] == null)
                    cursorsByField[fieldIndex] = new FieldCursor(indexer, indexes[column].Display);
                cursorsByField[fieldIndex].AddRow(column);
            }

            cursors = cursorsByField.WhereNotNullArray();
        }

        // A cursor that fails to load logs the error and stays at int.MaxValue, so the merge
        // simply omits that field.
        lock (_streamLock) foreach (var cursor in cursors)
                cursor.Load(_dataStream);
        // Per column, the 1-based number of the last row that filled it (0 means none);
        // differential and time modes use it to find the previous value.
        var lastRowByColumn = new int[indexes.Length];

        while (true)
        {
            int nextEvent = int.MaxValue;
            foreach (var cursor in cursors)
            {
                if (cursor.NextEventNumber < nextEvent)
                    nextEvent = cursor.NextEventNumber;
            }

            // int.MaxValue marks an exhausted cursor, so reaching it here means every cursor is
            // done.
            if (nextEvent == int.MaxValue)
                break;

            var traceEvent = _eventProvider?.Invoke(nextEvent);
            if (traceEvent == null)
            {
                foreach (var cursor in cursors)
                {
                    if (cursor.NextEventNumber == nextEvent)
                        cursor.Advance();
                }
                continue;
            }

            // One cell per requested index, in the order of indexes.
            var row = new IndexedTraceDataRow(traceEvent, indexes.Length);
            foreach (var cursor in cursors)
            {
                if (cursor.NextEventNumber == nextEvent)
                {
                    cursor.FillRow(row, rows, lastRowByColumn);
                    cursor.Advance();
                }
            }

            rows.Add(row);
        }

        return rows.ToArray();
    }

    private void RemoveView(DataView view)
    {
        _views.Remove(view);
        OnPropertyChanged(nameof(Views));
        HasChanges = true;
    }

    private int GetFieldNumber(TraceFieldReference field)
    {
        // QueueIndexing re-enters this lock on the same thread, which C# locks allow. An unknown
        // field key gets the next number, a new indexer and an indexing run; a known key returns
        // its existing number.
        lock (_lock)
        {
            // Storage is cleared by WriteIndexData, after which no new field can be indexed.
            if (_storage == null)
                throw (new Exception("Trace data storage has been detached from the view manager"));
            if (!_fieldNumbers.TryGetValue(field.Key, out int number))
            {
                number = _indexers.Count + 1;
                _indexers.Add(new FieldIndexer(this, field));
                _fieldNumbers[field.Key] = number;
                QueueIndexing();
            }
            return number;
        }
    }

    public void StopIndexing()
    {
        // Only sets the flag; the thread sees it through the progress callback and when a pass
        // ends, and WriteIndexData joins it.
        lock (_lock) _stopRequested = true;
    }

    /// <summary>
    /// Returns 0 for no match, which GetIndexByNumber turns into null, so LocateMatchingEvents
    /// reports the node as not indexed.
    /// </summary>
    private int FindFieldNumber(RecordedVariableNode node)
    {
        for (int i = 0; _indexers != null && i < _indexers.Count; ++i)
            if (_indexers[i].MatchesNode(node))
                return i + 1;
        return 0;
    }

    public void LocateMatchingEvents(RecordedVariableNode node)
    {
        if (!node.Data.d)
            throw new Exception("The selected node has not recorded any data");

        TraceIndex2 index = _keyIndexes.GetIndexByNumber(FindFieldNumber(node));
        if (index == null)
            throw (new Exception(node.UserFriendlyPath +
                                 " is not indexed for fast search. Add it to the fast search index table first."));

        // The attached list is set once indexing is complete, or right away if nothing is pending.
        QueueIndexing(() => Session.Navigator.AttachedEventList = new h54(this, index, node.Data, node.SelectedView));
    }

    public ne2 GetSearchFlags(string dataItemID)
    {
        if (_searchFlagsOutdated)
        {
            // Collects the data item IDs of every field in any key index, enabled or not; with no
            // key indexes the set stays empty.
            _indexedDataItemIDs = new HashSet<string>();
            foreach (var field in (_keyIndexes?.Indexes).EnsureNotNull().SelectMany(i => i.Fields.EnsureNotNull()).OfType<IndexFieldEntry>())
            {
                var indexer = _indexers?.TryGet(field.Index - 1);
                if (indexer != null)
                    _indexedDataItemIDs.Add(indexer.FieldReference.QualifiedDataItemID);
            }
        }

        var flags = ne2.b;
        if (!string.IsNullOrEmpty(dataItemID))
            if (_indexedDataItemIDs?.Contains(dataItemID) == true)
                flags |= ne2.a;
        return flags;
    }

    public ITraceIndexCollection LocateViewByUniqueID(string id)
    {
        if (id == null)
            return null;

        // The key index collection's ID is the constant "searchindex"; views use "view" plus their
        // numeric ID.
        if (id == _keyIndexes?.UniqueID)
            return _keyIndexes;

        return _views?.FirstOrDefault(view => view.UniqueID == id);
    }

    /// <summary>
    /// Builds one field's index and later serves it back. Records are appended in event order to an
    /// in-memory buffer; SetOffset writes pending ones into the saved block, and ReadData returns
    /// either the saved block or the buffer.
    /// </summary>
    private class FieldIndexer : mg4
    {
        IndexedTraceField _field;
        private readonly TraceViewManager _owner;
        MemoryStream _buffer;
        BinaryWriter _writer;
        public readonly ITracedDataValueView view;

        public IndexState State { get; private set; }

        public ITraceViewingSession Session2 => _owner.Session;

        public FieldIndexer(TraceViewManager owner, IndexedTraceField field)
        {
            _field = field;
            _owner = owner;
            view = owner._settings.f(field.Field.ViewID);
            // ItemSize 0 means unset: fixed sizes of 1 to 8 bytes are stored inline, anything else
            // becomes -4, meaning a 4-byte offset into the event data. A 2-byte field gives 6-byte
            // records, value plus serial number.
            if (_field.ItemSize == 0)
            {
                if (field.Field.FixedItemSize > 0 && field.Field.FixedItemSize <= 8)
                    _field.ItemSize = field.Field.FixedItemSize;
                else
                    _field.ItemSize = -4;
            }

            // A stored offset means the index was loaded already written, so it accepts no more
            // records.
            if (_field.OffsetInDataBlockPlus1 == 0)
                State = IndexState.Fresh;
            else
                State = IndexState.Finalized;
        }

        public FieldIndexer(TraceViewManager owner, TraceFieldReference field) : this(owner, new IndexedTraceField(field))
        {
        }

        public TraceFieldReference FieldReference => _field.Field;
        /// <summary>
        /// Only Fresh and Appending indexers are picked up by the indexing thread.
        /// </summary>
        public bool HasData => State != IndexState.Finalized && State != IndexState.PendingFinalize;

        /// <summary>
        /// Indexed Trace Field.
        /// </summary>
        /// <returns></returns>
        public IndexedTraceField GetIndexedField() => _field;

        public int ItemSize => _field.ItemSize;
        public int LastIndexedEvent => _field.LastIndexedEventPlus1 - 1;

        /// <summary>
        /// Appends raw event to the index.
        /// </summary>
        public void AppendEvent(ITraceEvent traceEvent, TracedData data)
        {
            int serialNumber = traceEvent.SerialNumber;
            // Events at or below the last indexed serial are ignored, so a later pass resumes
            // where the previous one stopped.
            if (serialNumber < _field.LastIndexedEventPlus1)
                return;
            if (State == IndexState.Fresh)
                State = IndexState.Appending;
            else if (State == IndexState.Finalized)
                throw (new Exception("Cannot append records to a finalized index"));
            if (_writer == null)
            {
                if (_buffer == null)
                    _buffer = new MemoryStream();
                _writer = new BinaryWriter(_buffer);
            }

            if (_field.ItemSize <= 0)
            {
                if (_field.ItemSize != -4)
                    throw (new Exception("Unexpected index size: " + _field.ItemSize));
                _writer.Write(data.Offset);
                _field.DataSize += 4;
            }
            else
            {
                // Data shorter than the fixed size is skipped without writing anything, not even
                // the serial number.
                if (data.Length < _field.ItemSize)
                    return;
                _buffer.Write(data.Data, data.Offset, _field.ItemSize);
                _field.DataSize += _field.ItemSize;
            }

            _writer.Write(serialNumber);
            _field.DataSize += 4;
            // E.g. after indexing event 41 this holds 42, and LastIndexedEvent reads 41.
            _field.LastIndexedEventPlus1 = serialNumber + 1;
        }

        /// <summary>
        /// Notification about encoding error that prevents indexing.
        /// </summary>
        /// <param name="error"></param>
        public void LogError(gi error)
        {
            Diagnostics2.Log.Info(string.Format("Trace indexing error #{0}", (int) error));
        }

        /// <summary>
        /// Writes the pending index data to the stream, or resets an unfinished index.
        /// </summary>
        public void SetOffset(Stream stream, long baseOffset)
        {
            if (State == IndexState.PendingFinalize)
            {
                // Offsets are stored plus one so that 0 can mean not yet written.
                _field.OffsetInDataBlockPlus1 = stream.Position - baseOffset + 1;
                if (_buffer != null)
                    stream.Write(_buffer.GetBuffer(), 0, (int) _buffer.Length);
                State = IndexState.Finalized;
            }
            else if (State == IndexState.Fresh || State == IndexState.Appending)
            {
                // Indexes still Fresh or Appending are discarded rather than saved, keeping only
                // the item size; HasData stays true, so a later indexing pass starts them again.
                _field = new IndexedTraceField(_field.Field) { ItemSize = _field.ItemSize };
                _buffer?.SetLength(0);
                State = IndexState.Fresh;
            }
        }

        /// <summary>
        /// Gets the array of values from the index.
        /// </summary>
        public byte[] ReadData(Stream stream, out int length)
        {
            length = (int) _field.DataSize;
            // Saved data is read from its offset; stream.Read may return fewer bytes, and length
            // then reports what was actually read.
            if (State == IndexState.Finalized && _field.OffsetInDataBlockPlus1 > 0)
            {
                var data = new byte[length];
                stream.Position = _field.OffsetInDataBlockPlus1 - 1;
                length = stream.Read(data, 0, length);
                return data;
            }

            // GetBuffer returns the whole backing array, which can be longer than the data; the
            // length taken from DataSize bounds it for the cursor.
            return _buffer?.GetBuffer();
        }

        /// <summary>
        /// Marks the index for finalization.
        /// </summary>
        public void MarkFinalizing()
        {
            // After this HasData is false, so the indexing thread skips the indexer until
            // SetOffset saves it.
            if (State == IndexState.Fresh || State == IndexState.Appending)
                State = IndexState.PendingFinalize;
        }

        /// <summary>
        /// Checks if the index matches event data item.
        /// </summary>
        public bool MatchesNode(RecordedVariableNode node)
        {
            return _field.Field.QualifiedDataItemID == node.QualifiedID;
        }

        public override string ToString()
        {
            return _field.Field.ToString();
        }
    }

    /// <summary>
    /// Lifecycle: Fresh becomes Appending on the first record, PendingFinalize via MarkFinalizing
    /// and Finalized in SetOffset; SetOffset also resets Fresh or Appending to Fresh.
    /// </summary>
    private enum IndexState
    {
        Fresh,
        Appending,
        PendingFinalize,
        Finalized
    }

    /// <summary>
    /// One field in an index, referring to its indexer by 1-based number rather than holding it, so
    /// labels and references are looked up on the owner each time.
    /// </summary>
    private class IndexFieldEntry : IFieldBinding
    {
        private TraceIndexEntry _ownerIndex;
        private IndexedTraceFieldReference _reference;
        private IndexCollection _collection;

        public IndexFieldEntry(TraceIndexEntry ownerIndex, IndexCollection collection, IndexedTraceFieldReference reference)
        {
            _ownerIndex = ownerIndex;
            _collection = collection;
            _reference = reference;
        }

        public string Label => _collection.Owner.GetFieldReference(_reference.Index).ToString() ?? "???";

        public bool IsEnabled
        {
            get => _reference.IsEnabled;
            set
            {
                _reference.IsEnabled = value;
                _collection.MarkChanged();
            }
        }

        public void Refresh()
        {
            // Detaches from the owning index; needed before Attach, which throws when an index is
            // already set.
            _ownerIndex?.RemoveField(this);
            _ownerIndex = null;
        }

        public TraceFieldReference FieldReference => _collection.Owner.GetFieldReference(_reference.Index);

        public void Attach(TraceIndexEntry index)
        {
            if (_ownerIndex != null)
                throw (new Exception("The field is already attached to an index"));
            _ownerIndex = index;
        }

        public override string ToString()
        {
            return _reference.ToString();
        }

        public IndexedTraceFieldReference GetTraceFieldReference() => _reference;
        public int Index => _reference.Index;

        public bool IsReady
        {
            get
            {
                // True only for a field with a valid tracepoint location that is not among the
                // session's current tracepoints.
                var field = _collection.Owner.GetFieldReference(_reference.Index);
                if (!field.Tracepoint.IsValid) return false;
                return !_collection.Owner.IsTracepointPresent(field.Tracepoint);
            }
        }
    }

    /// <summary>
    /// Edits a shallow copy of the stored index, keeping fields in its own list that ToTraceIndex
    /// writes back.
    /// </summary>
    private class TraceIndexEntry : TraceIndex2
    {
        private readonly List<IndexFieldEntry> _fields;
        private IndexCollection _collection;
        TraceIndex _index;

        public TraceIndexEntry(IndexCollection collection, TraceIndex index)
        {
            _collection = collection;
            _index = index.ShallowClone();
            _fields = index.Fields.EnsureNotNull().Select(CreateField).ToList();
        }

        public IEnumerable<IndexFieldEntry> GetFields() => _fields;
        public IFieldBinding[] Fields => _fields.ToArray();

        public string Name3
        {
            get => _index.Name;
            set
            {
                _index.Name = value;
                _collection.MarkChanged();
            }
        }

        public bool IsEnabled
        {
            get => _index.IsEnabled;
            set => _index.IsEnabled = value;
        }

        public bool IsTimeIndex
        {
            get => _index.IsTimeIndex;
            set => _index.IsTimeIndex = value;
        }

        public uint Color
        {
            get => _index.Color;
            set => _index.Color = value;
        }

        public TraceIndexViewMode Display
        {
            get => _index.Display;
            set => _index.Display = value;
        }

        public IFieldBinding AddField(TraceFieldReference field, IFieldBinding after, out int position)
        {
            // Inserts right after the given entry, or at the end when it is missing or not in this
            // index; e.g. fields A, B, C with after set to B give position 2.
            var entry = new IndexFieldEntry(this, _collection, new IndexedTraceFieldReference(_collection.Owner.GetFieldNumber(field)));
            if (after is IndexFieldEntry afterEntry)
            {
                int afterIndex = _fields.IndexOf(afterEntry);
                if (afterIndex >= 0)
                    position = afterIndex + 1;
                else
                    position = _fields.Count;
            }
            else
                position = _fields.Count;

            _fields.Insert(position, entry);
            _collection.MarkChanged();
            return entry;
        }

        public void MoveToEnd() => _collection.MoveIndex(this, -1);
        public void MoveTo(int position) => _collection.MoveIndex(this, position);

        public void RemoveField(IndexFieldEntry field)
        {
            _fields.Remove(field);
            _collection.MarkChanged();
        }

        public int InsertField(IFieldBinding field, IFieldBinding after)
        {
            var entry = field as IndexFieldEntry ?? throw new Exception("Cannot attach an incompatible field");
            int position = -1;
            if (after is IndexFieldEntry afterEntry)
                position = _fields.IndexOf(afterEntry);
            // Unlike AddField, a missing or unknown after puts the field first.
            if (position < 0)
                position = 0;
            else
                position++;
            _fields.Insert(position, entry);
            entry.Attach(this);
            _collection.MarkChanged();
            return position;
        }

        public override string ToString()
        {
            return _index.Name;
        }

        public TraceIndex ToTraceIndex()
        {
            _index.Fields = _fields.ArraySelect(field => field.GetTraceFieldReference());
            return _index;
        }

        public bool ContainsIndex(int number)
        {
            return _fields.Any(field => field.Index == number);
        }

        private IndexFieldEntry CreateField(IndexedTraceFieldReference reference)
        {
            return new IndexFieldEntry(this, _collection, reference);
        }
    }

    /// <summary>
    /// Editable list of indexes over a stored TraceIndexCollection; edits stay in the entries until
    /// ToTraceIndexCollection copies them back.
    /// </summary>
    private class IndexCollection : ITraceIndexCollection, DataViewRequest
    {
        public readonly TraceViewManager Owner;
        private readonly bool _affectsSearchFlags;
        private TraceIndexCollection _collection;
        private List<TraceIndexEntry> _indexes;
        public string ManagerName => Owner.SearchPrefix;
        public virtual string UniqueID => "searchindex";
        public virtual string Title => "Search Indexes";

        public IndexCollection(TraceViewManager owner, TraceIndexCollection indexes, bool affectsSearchFlags)
        {
            Owner = owner;
            _collection = indexes ?? throw (new ArgumentNullException(nameof(indexes)));
            _indexes = _collection.TraceIndexes.EnsureNotNull().Select(CreateEntry).ToList();
            _affectsSearchFlags = affectsSearchFlags;
        }

        public TraceIndex2[] Indexes => _indexes.ToArray();

        ITraceDataViewManager ITraceIndexCollection.Manager => Owner;

        public TraceIndex2 CreateIndex(TraceFieldReference field, string name, TraceIndex2 insertBefore, out int position)
        {
            if (!field.IsValid)
                throw new ArgumentException("Invalid data field reference:" + field);
            var collection = this;
            var index = new TraceIndex();
            index.Name = name ?? KeyValueSplitter.p1(field.QualifiedDataItemID, '/', null);
            index.Fields = new IndexedTraceFieldReference[] { new IndexedTraceFieldReference(Owner.GetFieldNumber(field)) };
            index.Color = PickUnusedColor();
            var entry = new TraceIndexEntry(collection, index);
            if (insertBefore is TraceIndexEntry existing)
            {
                // The new index goes before insertBefore, or at the end when that is absent or not
                // in this collection.
                int existingPosition = _indexes.IndexOf(existing);
                if (existingPosition >= 0)
                    position = existingPosition;
                else
                    position = _indexes.Count;
            }
            else
                position = _indexes.Count;

            _indexes.Insert(position, entry);
            MarkChanged();
            return entry;
        }

        private uint PickUnusedColor()
        {
            var defaultColors = VisualGDBSettings.ParseColorList(AppHost.ActionRunner.Settings.Embedded.LiveVariables.DefaultColors)
                .Select(color => (uint) color.ToArgb());
            var usedColors = _indexes.Select(index => index.Color).ToHashSet();
            // Takes the first default color no index uses; when all are taken, FirstOrDefault
            // yields 0 and a random value below 0xffffff is used.
            uint result = defaultColors.FirstOrDefault(color => !usedColors.Contains(color));
            if (result == 0)
                result = (uint) new Random().Next(0xffffff);
            return result;
        }

        public void MoveIndex(TraceIndexEntry index, int position)
        {
            int currentPosition = _indexes.IndexOf(index);
            if (currentPosition < 0)
                throw (new Exception("Could not find the source index in the collection"));
            // position is a slot in the list before removal, or -1 for the end. Moving A from 0 to
            // 3 in A, B, C, D: position drops to 2 after removal, giving B, C, A, D.
            if (position > currentPosition)
                position--;
            _indexes.RemoveAt(currentPosition);
            if (position < 0)
                position = _indexes.Count;
            _indexes.Insert(position, index);
            MarkChanged();
        }

        internal void MarkChanged()
        {
            Owner.HasChanges = true;
            // Only the key index collection invalidates search flags; views pass false.
            if (_affectsSearchFlags)
                Owner._searchFlagsOutdated = true;
        }

        protected virtual void SyncToCollection()
        {
            // Rebuilds TraceIndexes from the entries on every call, so the saved data reflects
            // edits and reordering.
            _collection.TraceIndexes = _indexes.ArraySelect(index => index.ToTraceIndex());
        }

        public TraceIndexCollection ToTraceIndexCollection()
        {
            SyncToCollection();
            return _collection;
        }

        public bool EnsureAllFieldsAreIndexed()
        {
            // True when no indexer used by these indexes has pending data; otherwise indexing is
            // queued and false is returned.
            if (!_indexes.SelectMany(index => index.GetFields()).Select(field => field.Index).Distinct().Select(GetIndexer)
                .WhereNotNullArray().Any(indexer => indexer.HasData))
                return true;
            Owner.QueueIndexing();
            return false;
        }

        public TraceIndex2 GetIndexByNumber(int number)
        {
            if (number <= 0)
                return null;
            return _indexes.FirstOrDefault(index => index.ContainsIndex(number));
        }

        private TraceIndexEntry CreateEntry(TraceIndex index)
        {
            return new TraceIndexEntry(this, index);
        }

        private FieldIndexer GetIndexer(int number)
        {
            return Owner._indexers.TryGet(number - 1);
        }
    }

    /// <summary>
    /// A saved view is itself the index collection handed to the base, so the base sync writes its
    /// indexes and this class adds name and kind.
    /// </summary>
    private class DataView : IndexCollection, ITraceDataView
    {
        private readonly TraceDataView _view;
        string _name;

        public DataView(TraceViewManager owner, TraceDataView view, bool isDefaultName = false) : base(owner, view, false)
        {
            _view = view;
            Name = view.Name;
            Kind = view.ViewKind;
            // Set after Name, whose setter clears the flag on any change.
            IsDefaultName = isDefaultName;
        }

        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                    IsDefaultName = false;
                _name = value;
            }
        }

        public bool IsDefaultName { get; private set; }
        public TraceDataViewKind Kind { get; set; }
        public override string UniqueID => "view" + _view.UniqueID;
        public override string Title => Name;
        public int UniqueID2 => _view.UniqueID;

        protected override void SyncToCollection()
        {
            base.SyncToCollection();
            _view.Name = Name;
            _view.ViewKind = Kind;
        }

        public TraceDataView ToTraceDataView()
        {
            SyncToCollection();
            return _view;
        }

        public void Remove()
        {
            Owner.RemoveView(this);
        }
    }

    public TraceViewManager(ITraceViewingSession session)
    {
        _session = session;
    }

    /// <summary>
    /// Walks one field's index records in order, each a value of itemSize bytes followed by a
    /// 4-byte event serial number.
    /// </summary>
    private class FieldCursor
    {
        private          FieldIndexer        _indexer;
        private readonly TraceIndexViewMode  _mode;

        private readonly int      _itemSize;
        private          bool     _offsetOnly;
        private          TracedData _currentEvent;
        private          byte[]   _data;
        private          int      _position;
        private          int      _length;

        List<int> _columns = new List<int>();

        int _nextEventNumber = int.MaxValue;

        public FieldCursor(FieldIndexer indexer, TraceIndexViewMode mode)
        {
            _indexer = indexer;
            _mode = mode;
            _itemSize = Math.Abs(indexer.ItemSize);
            // A negative ItemSize (-4) means each value is a 4-byte offset into the event's own
            // data.
            _offsetOnly = indexer.ItemSize < 0;
        }

        public void AddRow(int column)
        {
            _columns.Add(column);
        }

        public int NextEventNumber
        {
            get => _nextEventNumber;
            private set => _nextEventNumber = value;
        }

        public TracedData CurrentEvent
        {
            get => _currentEvent;
            private set => _currentEvent = value;
        }

        public void Load(Stream stream)
        {
            try
            {
                _data = _indexer.ReadData(stream, out _length);
                _position = 0;
                Advance();
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to load trace data");
            }
        }

        public void Advance()
        {
            // Stops when the rest can't hold a full record: with itemSize 4 and length 20, records
            // start at 0 and 8, and at 16 the next would end at 24.
            if (_data == null || _position + 4 + _itemSize > _length)
            {
                NextEventNumber = int.MaxValue;
                CurrentEvent    = default(TracedData);
                return;
            }

            CurrentEvent    =  new TracedData(_data, _position);
            NextEventNumber =  BitConverter.ToInt32(_data, _position + _itemSize);
            _position       += 4 + _itemSize;
        }

        public void FillRow(IndexedTraceDataRow row, List<IndexedTraceDataRow> rows, int[] lastRowByColumn)
        {
            // Offset-only records are resolved against the row's event data; inline values are
            // used as read.
            var value = _offsetOnly
                        ? new TracedData(
                            // ReSharper disable once PossibleNullReferenceException
                            row.Event.Data,
                            BitConverter.ToInt32(CurrentEvent.Data, CurrentEvent.Offset))
                        : CurrentEvent;
            foreach (int column in _columns)
            {
                row.Cells[column].Data = value;
                row.Cells[column].View = _indexer.view;
                var scalarView = _indexer.view as IScalarTracedDataValueView;
                // lastRowByColumn is 1-based, so > 0 means an earlier row filled this column.
                // Differential mode formats the change with divider 0; time mode uses the non-zero
                // TimeDivider.
                if (_mode.Kind == TraceIndexViewModeKind.Differential && lastRowByColumn[column] > 0 && scalarView != null)
                {
                    var previousRow = rows[lastRowByColumn[column] - 1];
                    TracedData previousValue = previousRow.Cells[column].Data;
                    row.Cells[column].FormattedValue = scalarView.FormatDifference(previousValue, value, 0);
                }
                else if (_mode.Kind == TraceIndexViewModeKind.Time && _mode.TimeDivider != 0 && lastRowByColumn[column] > 0 && scalarView != null)
                {
                    var previousRow = rows[lastRowByColumn[column] - 1];
                    TracedData previousValue = previousRow.Cells[column].Data;
                    row.Cells[column].FormattedValue = scalarView.FormatDifference(previousValue, value, _mode.TimeDivider);
                }
                else
                {
                    // NextEventNumber is still this event's number here, since LoadData advances
                    // only after FillRow.
                    row.Cells[column].FormattedValue = _indexer.view?.FormatValue(value, NextEventNumber, _indexer.Session2.DataAnnotator) ?? "";
                }

                // The row isn't in rows yet; it will land at index rows.Count, stored as
                // rows.Count + 1.
                lastRowByColumn[column] = rows.Count + 1;
            }
        }

        public override string ToString()
        {
            string position;
            if (NextEventNumber == int.MaxValue)
                position = "EOF";
            else
                position = $"#{NextEventNumber}";
            return $"{_indexer} [{position}]";
        }
    }
}
