/*
 * Tracks real-time watches on RTOS objects (queues and owned resources such as mutexes) in a
 * target that is debugged through GDB. CreateProvider first registers the object's address in a
 * slot table in target memory. It then builds a provider that matches the presentation kind and
 * stores it by that address. RouteRecord hands each incoming object event record to the stored
 * provider whose key equals the record's nonce. Providers remove their address from the table when
 * paused or disposed, and add it back when resumed, all through the same static
 * UpdateRealtimeWatchCount routine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LanlaLix.Logic;
using VisualGDB.Backend.AdvancedAnalysis;
using System.ComponentModel;

class RealtimeWatchManager
{
    /// <summary>
    /// Combines the data-provider contract with record intake, so the manager can keep queue and
    /// mutex providers in one dictionary and route records to them without knowing their kind.
    /// </summary>
    interface IRealtimeRecordHandler : IRealtimeDataProvider, INotifyPropertyChanged, IDisposable
    {
        void HandleRecord(ConstantFormatter.ConstantKind rec);
    }

    /// <summary>
    /// Only the thread manager is kept; it is passed to each mutex provider so that owner threads
    /// can be shown by name.
    /// </summary>
    public RealtimeWatchManager(ProfilerContext context, ThreadManager threadMgr)
    {
        _ThreadMgr = threadMgr;
    }

    /// <summary>
    /// Keeps the session, object and address so that pausing and disposal can update the same
    /// target slot table that CreateProvider wrote to.
    /// </summary>
    class RTOSObjectDataProviderBase : IDisposable
    {
        protected RTOSObjectDataProviderBase(GdbSession2 session, uint addr, LanlaLix.Logic.RTOSObject obj, string expression)
        {
            _Object = obj;
            _Session = session;
            _Address = addr;
            OriginalExpression = expression;
        }

        bool _Paused;

        /// <summary>
        /// Pausing removes the address from the target table (enable = !value), and resuming adds
        /// it back, so the target-side watch follows the UI state.
        /// </summary>
        public bool Paused
        {
            get
            {
                return _Paused;
            }
            set
            {
                _Paused = value;
                UpdateRealtimeWatchCount(_Session, _Object.SelectionMode, _Address, !value);
            }
        }

        public string OriginalExpression
        {
            get;
            private set;
        }

        LanlaLix.Logic.RTOSObject _Object;
        GdbSession2 _Session;
        uint _Address;

        /// <summary>
        /// Exceptions are swallowed so that disposal always completes, even when the target table
        /// cannot be read or written.
        /// </summary>
        public void Dispose()
        {
            try
            {
                UpdateRealtimeWatchCount(_Session, _Object.SelectionMode, _Address, false);
            }
            catch { }
        }
    }

    /// <summary>
    /// Charts a queue's reported value over time in a single series whose legend label comes from
    /// the presentation.
    /// </summary>
    class QueueDataProvider : RTOSObjectDataProviderBase, IRealtimeRecordHandler
    {
        public QueueDataProvider(GdbSession2 session, LanlaLix.Logic.RTOSObject obj, LanlaLix.Logic.RTOSObjectPresentation.QueuePresentation presentation, uint addr, string expression) : base(session, addr, obj, expression)
        {
            _ValueFormat = presentation.ValueFormat;
            SupportedSources = new RealtimeDataSourceType[] { new RealtimeDataSourceType { Name = presentation.Label } };
        }

        string _ValueFormat;
        ChartDataSource _QueueSizeSource = new ChartDataSource("No events were tracked here yet", System.Windows.Media.Colors.Red);

        #region IRealtimeDataProvider implementation

        public IRealTimeWatchDataSource SelectedDataSource
        {
            get
            {
                return _QueueSizeSource;
            }
        }

        public int SelectedSourceIndex
        {
            get;
            set;
        }

        public void DiscardCollectedData()
        {
            _QueueSizeSource.DiscardCollectedData();
        }

        public RealtimeDataSourceType[] SupportedSources
        {
            get;
            private set;
        }
        #endregion

        #region IRealtimeRecordHandler implementation

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Record kinds other than ObjectEventRecord are ignored. The chart label is produced by
        /// passing the value to the presentation's format string as argument {0}.
        /// </summary>
        public void HandleRecord(ConstantFormatter.ConstantKind rec)
        {
            if (rec is ConstantFormatter.ConstantKind.ObjectEventRecord)
            {
                var rec2 = rec as ConstantFormatter.ConstantKind.ObjectEventRecord;
                _QueueSizeSource.AddRecord(rec2.StartTime, rec2.Value, string.Format(_ValueFormat, rec2.Value));
            }
        }

        #endregion
    }

    /// <summary>
    /// Pairs each take with the following release to build occupancy intervals, and tags each
    /// interval with the owning thread's name.
    /// </summary>
    class MutexOwnershipDataProvider : ExpressionDataProviderBase, IRealtimeRecordHandler
    {
        public MutexOwnershipDataProvider(GdbSession2 session, LanlaLix.Logic.RTOSObject obj, ThreadManager threadMgr, uint addr, string expression, LanlaLix.Logic.RTOSObjectPresentation.OwnedResourcePresentation presentation) : base(expression)
        {
            _ThreadMgr = threadMgr;
            _Session = session;
            _Object = obj;
            _SwapTakeAndRelease = presentation.SwapTakeAndRelease;
            _Address = addr;
            this.DefaultMessage = "No events were reported for this mutex yet";
            this.Color = System.Windows.Media.Colors.DarkGreen;
            this.Label = "Mutex owner";
        }

        /// <summary>
        /// Does the same watch-table registration as the base Paused setter, because this class
        /// derives from ExpressionDataProviderBase instead.
        /// </summary>
        public override bool Paused
        {
            get
            {
                return base.Paused;
            }

            set
            {
                base.Paused = value;
                UpdateRealtimeWatchCount(_Session, _Object.SelectionMode, _Address, !value);
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            try
            {
                UpdateRealtimeWatchCount(_Session, _Object.SelectionMode, _Address, false);
            }
            catch { }
        }

        /// <summary>
        /// Falls back to an 8-digit hex label when there is no thread manager or the thread is
        /// unknown; for example, owner 0x20001234 gives "(thread 20001234)".
        /// </summary>
        string ResolveOwner(uint owner)
        {
            string name = null;
            if (_ThreadMgr?.TryGetThreadName(owner, out name) == true)
            {
                return name;
            }

            return string.Format("(thread {0:x8})", owner);
        }

        public void HandleRecord(ConstantFormatter.ConstantKind rec)
        {
            if (rec is ConstantFormatter.ConstantKind.ObjectEventRecord)
            {
                var take = rec as ConstantFormatter.ConstantKind.ObjectEventRecord;
                // With _SwapTakeAndRelease false, records with IsTakenRecord set count as takes;
                // with it true, the meaning is inverted. A second take before any release
                // overwrites the pending owner and time without emitting an interval.
                if (take.IsTakenRecord == !_SwapTakeAndRelease)
                {
                    _LastOwner = ResolveOwner(take.OwnerThread);
                    _LastTakeTime = take.StartTime;
                }
                else
                {
                    // A release that arrives with no pending take is dropped. Otherwise, a take at
                    // 1000 followed by a release at 1500 emits Start 1000, Length 500, tagged with
                    // the owner, and the pending state is cleared.
                    if (_LastTakeTime != 0)
                    {
                        this.AddRecord(new ResourceOccupancyRecord { Start = _LastTakeTime, Length = take.StartTime - _LastTakeTime, Tag = _LastOwner });
                        _LastOwner = null;
                        _LastTakeTime = 0;
                    }
                }
            }
        }

        LanlaLix.Logic.RTOSObject _Object;
        GdbSession2 _Session;
        uint _Address;
        /// <summary>
        /// Zero means no take is pending.
        /// </summary>
        ulong _LastTakeTime;
        string _LastOwner;
        ThreadManager _ThreadMgr;
        bool _SwapTakeAndRelease;
    }

    /// <summary>
    /// The target table is updated before the provider is built, so if that update throws, no
    /// provider is created or stored.
    /// </summary>
    public IRealtimeDataProvider CreateProvider(GdbSession2 session, string expression, uint addr, LanlaLix.Logic.RTOSObject obj, LanlaLix.Logic.RTOSObjectPresentation presentation)
    {
        UpdateRealtimeWatchCount(session, obj.SelectionMode, addr, true);

        IRealtimeRecordHandler ctrl;
        if (presentation is LanlaLix.Logic.RTOSObjectPresentation.QueuePresentation)
        {
            var pres = presentation as LanlaLix.Logic.RTOSObjectPresentation.QueuePresentation;
            ctrl = new QueueDataProvider(session, obj, pres, addr, expression);
        }
        else if (presentation is LanlaLix.Logic.RTOSObjectPresentation.OwnedResourcePresentation)
        {
            ctrl = new MutexOwnershipDataProvider(session, obj, _ThreadMgr, addr, expression, presentation as LanlaLix.Logic.RTOSObjectPresentation.OwnedResourcePresentation);
        }
        else
        {
            throw new Exception("Unknown RTOS object presentation");
        }


        lock (_Trackers)
        {
            // The indexer replaces any earlier provider for the same address, so records for that
            // address then go only to the new one.
            return _Trackers[addr] = ctrl;
        }
    }

    /// <summary>
    /// Adds or removes an object address in a target-side array of 32-bit addresses and then sets
    /// the target's count variable to one past the last non-zero slot. Selection modes that are not
    /// table-based leave the target unchanged.
    /// </summary>
    static void UpdateRealtimeWatchCount(GdbSession2 session, RTOSObjectSelectionMode mode, uint rtosObjectAddr, bool enable)
    {
        if (mode is RTOSObjectSelectionMode.TableBasedSelection)
        {
            var tblMode = (RTOSObjectSelectionMode.TableBasedSelection)mode;

            var m = (b: -1, a: -1); // the session's current thread (b) and frame (a)
            ulong size;
            // sizeof returns the array's size in bytes, which is also the number of bytes read and
            // written back below.
            if (!GDBController.GDBWorkaroundDatabase.ParseAddr(session.EvaluateExpression("sizeof(" + tblMode.SlotVectorExpression + ")", m.b, m.a, true), out size))
                throw new Exception("Could not determine the size of " + tblMode.SlotVectorExpression);

            ulong addrWorkaround;

            if (!GDBController.GDBWorkaroundDatabase.ParseAddr(session.EvaluateExpression("&(" + tblMode.SlotVectorExpression + ")", m.b, m.a, true), out addrWorkaround))
                throw new Exception("Could not determine the address of " + tblMode.SlotVectorExpression);

            int lastIndex = -1;

            uint rdosErr;
            var data = session.ReadMemory(addrWorkaround, (int)size, out rdosErr);
            if (data == null || data.Length != (int)size || rdosErr != 0)
                throw new Exception("Could not read " + tblMode.SlotVectorExpression);

            // Slots are decoded as 4-byte values, so only 32-bit pointer targets are accepted.
            if (session.PrimitiveTypes.PointerSize != 4)
                throw new Exception("Unexpected pointer size: " + session.PrimitiveTypes.PointerSize);

            int countOfSlots = data.Length / 4;
            // Example: with [A, B, 0, 0], enabling D finds the first empty slot 2 and produces [A,
            // B, D, 0] with count 3. If the address is already present, the table keeps its
            // contents.
            if (enable)
            {
                int firstEmptySlot = -1, existingSlot = -1;
                for (int i = 0; i < countOfSlots; i++)
                {
                    uint curValue = BitConverter.ToUInt32(data, i * 4);
                    if (curValue != 0)
                        lastIndex = i;

                    if (curValue == rtosObjectAddr)
                        existingSlot = i;
                    else if (curValue == 0 && firstEmptySlot == -1)
                        firstEmptySlot = i;
                }

                if (existingSlot == -1)
                {
                    if (firstEmptySlot == -1)
                        throw new Exception("Too many real-time watches of this type");
                    // The new slot may lie beyond the previous last non-zero entry, so the count
                    // must cover it.
                    lastIndex = Math.Max(lastIndex, firstEmptySlot);
                    BitConverter.GetBytes(rtosObjectAddr).CopyTo(data, firstEmptySlot * 4);
                }
            }
            else
            {
                // Removal moves the last non-zero entry into the freed slot. Example: [A, B, C, 0]
                // minus A becomes [C, B, 0, 0] with lastIndex 1, so the count becomes 2. If the
                // address is absent, only the count is rewritten.
                int foundIndex = -1;
                for (int i = 0; i < countOfSlots; i++)
                {
                    uint curValue = BitConverter.ToUInt32(data, i * 4);
                    if (curValue != 0)
                        lastIndex = i;

                    if (curValue == rtosObjectAddr)
                        foundIndex = i;
                }

                if (foundIndex != -1)
                {
                    if (lastIndex != foundIndex)
                        BitConverter.GetBytes(BitConverter.ToUInt32(data, lastIndex * 4)).CopyTo(data, foundIndex * 4);

                    BitConverter.GetBytes(0U).CopyTo(data, lastIndex * 4);
                    lastIndex--;
                }
            }

            // The whole array is written back, including in cases where nothing changed.
            if (!session.WriteMemory(addrWorkaround, data, data.Length))
                throw new Exception("Failed to write " + tblMode.SlotVectorExpression);


            // The count variable is set through an MI -gdb-set command; for example, lastIndex 2
            // writes 3.
            var res = session.ExecuteMi(string.Format("-gdb-set {0} = {1}", tblMode.SlotCountExpression, lastIndex + 1), default(CommandOptions2));
            if (res?.Succeeded != true)
                throw new Exception("Failed to update " + tblMode.SlotCountExpression);
        }
    }

    /// <summary>
    /// Trackers are keyed by the RTOS object address given to CreateProvider, so the record's nonce
    /// is matched against those addresses; records with no match are dropped.
    /// </summary>
    public void RouteRecord(ConstantFormatter.ConstantKind.ObjectEventRecord rec)
    {
        IRealtimeRecordHandler ctrl;
        lock (_Trackers)
            if (!_Trackers.TryGetValue(rec.nonce, out ctrl))
                return;

        // HandleRecord runs outside the lock, so a slow provider does not block CreateProvider or
        // other routing calls.
        if (ctrl != null)
            ctrl.HandleRecord(rec);
    }


    ThreadManager _ThreadMgr;
    Dictionary<uint, IRealtimeRecordHandler> _Trackers = new Dictionary<uint, IRealtimeRecordHandler>();
}
