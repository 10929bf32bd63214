/*
 * Debugs one PIO block by reading and writing its registers through live memory, tracking whether
 * the CPU is stopped and whether the state machines are paused, and keeping a per-cycle history
 * for stepping and timeline highlighting. GDB events set _targetStopped at once and defer
 * OnCPUHalt or OnCPURelease, which pause or resume the state machines depending on PauseWithCPU
 * and HandlingWhenTargetRunning. Pausing saves the enable mask in _pausedWith and clears it in
 * hardware, and unpausing writes it back. Halts and steps add cycle records to the history, and
 * each selected record is pushed to the state machines, watches, timeline spans and source
 * highlighting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch;
using VisualGDB.Integration.RaspberryPi.PIO;

public partial class PioDebugger : ObservableBase, IPIODebugger, IDisposable
{
    #region General data
    public readonly string Name;
    internal readonly ILegacyMemoryAccessor Memory;
    GdbSession2 _gdb;

    readonly AdvancedWatchCollection<PIOWatchItemBase> _watches;
    public AdvancedWatchCollection<PIOWatchItemBase> Watches => _watches;
    /// <summary>
    /// Returns 0 for an empty history as well as for a single entry, so callers that index the
    /// history must also check its count.
    /// </summary>
    public int LastHistoryIndex => Math.Max(0, ObservedResourceUsage.Count - 1);
    public uint? LastRecordedValue
    {
        get
        {
            if (ObservedResourceUsage.Count == 0)
                return null;
            var data = ObservedResourceUsage[ObservedResourceUsage.Count - 1].RawDataCopy;
            if (data == null)
                return null;
            // Returns null when there is no history or the latest record has no raw data copy.
            return data.TryGet2(2);
        }
    }
    readonly SpanHighlightingController _highlightedSpans = new SpanHighlightingController();
    public SpanHighlightingController HighlightedSpans => _highlightedSpans;
    readonly ExpressionDataProviderBase _overflowDataSource = new ExpressionDataProviderBase(null);
    public ExpressionDataProviderBase OverflowDataSource => _overflowDataSource;
    #endregion

    #region PIO registers
    public const uint Pio0Base = 0x50200000;
    public const uint Pio1Base = 0x50300000;
    public const int StateMachinesPerPio = 4;

    /// <summary>
    /// Holds the PIO base address passed to the constructor, not a position; every register access
    /// adds its offset to this value.
    /// </summary>
    uint Index;
    /// <summary>
    /// Any base other than Pio0Base is reported as PIO1.
    /// </summary>
    public string PioName => (Index != Pio0Base) ? "PIO1" : "PIO0";
    public readonly PIOControl[] StateMachines;
    public readonly InterruptFlags Interrupts;
    readonly CycleReconstructor Reconstructor;
    readonly PioRegisterWatch _pinsInWatch;
    readonly PioRegisterDatabase _registerDatabase;
    #endregion

    #region Raw data
    /// <summary>
    /// Cycle history. An entry's position is the history index used by highlighting, watches and
    /// overrides, and timeline spans place it at position * 1000.
    /// </summary>
    List<IndividualCycleData> ObservedResourceUsage = new List<IndividualCycleData>();
    #endregion

    #region Debugging state
    /// <summary>
    /// Non-null while the state machines are paused by this class. It holds the enable mask saved
    /// at pause time, which UnpauseDebugging writes back.
    /// </summary>
    uint? _pausedWith;
    bool _targetStopped;
    bool _pauseWithCPU;
    StateMachineHandling _stateMachineHandling;
    bool _showFavoritesOnly;
    /// <summary>
    /// The enable mask last polled while the state machines were not paused by this class. State
    /// reports it when _pausedWith is null.
    /// </summary>
    uint _lastKnownEnableMask;
    /// <summary>
    /// Each access creates a new brush: yellow for a highlighted history entry and green for the
    /// latest one.
    /// </summary>
    SolidColorBrush _savedHighlight => new SolidColorBrush(ColorPalette.YellowWithAlpha(40)); SolidColorBrush _activeHighlight => new SolidColorBrush(ColorPalette.GreenWithOpacity(40));
    #endregion

    public PioDebugger(GdbCompletionHost host, string name, uint baseAddress, PioRegisterDatabase registerDatabase, PioSignalOverrideSet overrideSet)
    {
        Interrupts = new InterruptFlags(this, 0);
        _registerDatabase = registerDatabase;
        Name = name;
        Memory = (host.Context.Host as IGdbLaunchSupport).LiveMemory ?? throw new Exception("PIO Debugger requires a live memory engine");
        _gdb = host.Session ?? throw new Exception("PIO Debugger requires a GDB session");
        SignalOverrideSet = overrideSet;
        _gdb.CommandSending += Debugger_CommandSending;
        _gdb.StopReceived += Debugger_StopReceived;
        // Index must be assigned before ReadBitField, because register reads are relative to it.
        Index = baseAddress;
        _targetStopped = !_gdb.IsRunning;
        // The state machine count comes from bits 11..8 of the register at offset 0x44. A value of
        // 0 aborts construction.
        StateMachines = new PIOControl[(int)ReadBitField(0x44, 11, 8)];
        if (StateMachines.Length == 0)
            throw new Exception(name + " has no state machines");

        _watches = new AdvancedWatchCollection<PIOWatchItemBase>(null);
        for (int i = 0; i < StateMachines.Length; i++)
            StateMachines[i] = new PIOControl(this, i);

        Watches.AddExistingItems(StateMachines.ArraySelect(sm => sm.WatchItem));
        // _pinsInWatch keeps a reference to the PINS_IN watch so that OnSettingsUpdated can
        // recalculate its overrides. The IRQ watch shifts the register value right by 24 before
        // showing it.
        Watches.AddExistingItems(new PIOWatchItemBase[]
        {
            new PioRegisterWatch(this, ObservablePIORegister.PINDIR, 30, null),
            _pinsInWatch = new PioRegisterWatch(this, ObservablePIORegister.PINS_IN, 30, null),
            new PioRegisterWatch(this, ObservablePIORegister.PINS_OUT, 30, null),
            new PioRegisterWatch(this, ObservablePIORegister.Interrupts, 8, "IRQ") { ValueTransform = v => v >> 24 },
        });

        Reconstructor = new CycleReconstructor(host, Memory, baseAddress);
        overrideSet.PreferencesSaving += PreferencesController_PreferencesSaving;
        overrideSet.PreferencesUpdated += _preferencesModel_PreferencesUpdated;

        // Saved preferences are applied through the property setters, so they raise change
        // notifications and install the favorites filter.
        var preferences = overrideSet.GetPioPreferences(Index);
        if (preferences != null)
        {
            ShowFavoritesOnly = preferences.ShowFavoritesOnly;
            HandlingWhenTargetRunning = preferences.StateMachineHandling;
        }
    }

    #region Calculated overrides
    public readonly PioSignalOverrideSet SignalOverrideSet;

    private void _preferencesModel_PreferencesUpdated(object sender, EventArgs e)
    {
        OnSettingsUpdated();
        OnPropertyChanged(nameof(ComputedOverrides));
        OnPropertyChanged(nameof(SignalOverrideCount));
    }

    /// <summary>
    /// Overrides are computed from the latest history index, with 10 passed as the second argument.
    /// </summary>
    public ComputedSignalOverride[] ComputedOverrides => SignalOverrideSet.GetComputedSignalOverrides(LastHistoryIndex, 10);
    public int SignalOverrideCount => SignalOverrideSet.GetOverrideCount();

    void PreferencesController_PreferencesSaving(EmbeddedDebugSubsystemPreferences.PIOPreferences prefs)
    {
        if (prefs.Globals == null)
            prefs.Globals = new EmbeddedDebugSubsystemPreferences.SinglePIOPreferences[2];
        // PIO0 preferences are stored in slot 0 and every other base in slot 1. The two-slot array
        // is created on the first save.
        prefs.Globals.TrySet(Index == Pio0Base ? 0 : 1, new EmbeddedDebugSubsystemPreferences.SinglePIOPreferences { ShowFavoritesOnly = ShowFavoritesOnly, StateMachineHandling = HandlingWhenTargetRunning });
    }
    #endregion

    #region PIOState
    /// <summary>
    /// The reported mask is the saved pause mask while paused, and otherwise the last polled enable
    /// mask.
    /// </summary>
    public PIOState State => new PIOState(!_targetStopped, _pausedWith ?? _lastKnownEnableMask, _pausedWith != null, PauseWithCPU, HandlingWhenTargetRunning == StateMachineHandling.Run);
    void OnPIOStateChanged()
    {
        OnPropertyChanged(nameof(State));
        UpdateStateMachineDynamicProperties();
        var snapshot = State;
        if (Watches != null)
            foreach (var w in Watches.AllItemsRecursively.OfType<IPIOWatchItem>())
                w.OnStateChanged(snapshot, default(IndividualCycleData), LastHistoryIndex, false);
        UpdateSourceCodeHighlighting(false);
    }

    /// <summary>
    /// Reads four bytes at base + offset and decodes them as a uint in the machine's byte order.
    /// </summary>
    public uint ReadRegister(int offset) => BitConverter.ToUInt32(Memory.ReadMemory3((uint)(Index + offset), 4, false), 0);
    public void WriteRegister(int offset, uint value) => Memory.WriteMemory((uint)(Index + offset), BitConverter.GetBytes(value));

    public uint ReadBits(int offset, int offsetOfLowestBit, uint bitMask) => (ReadRegister(offset) >> offsetOfLowestBit) & bitMask;
    /// <summary>
    /// Read-modify-write of one field. For example, with an old value 0xAB, lowest bit 0, mask 0xF
    /// and value 3, the field is cleared to 0xA0 and then ORed to 0xA3. Bits of the value outside
    /// the mask are dropped.
    /// </summary>
    public void WriteBits(int offset, int offsetOfLowestBit, uint bitMask, uint value)
    {
        var oldValue = ReadRegister(offset);
        oldValue &= ~(bitMask << offsetOfLowestBit);
        oldValue |= (value & bitMask) << offsetOfLowestBit;
        WriteRegister(offset, oldValue);
    }
    /// <summary>
    /// Builds a mask from an inclusive bit range. Bits 11..8 give (1 &lt;&lt; 4) - 1 = 0xF, shifted
    /// right by 8.
    /// </summary>
    public uint ReadBitField(int offset, int highBit, int lowBit) => ReadBits(offset, lowBit, (1u << (highBit - lowBit + 1)) - 1u);

    void UpdateStateMachineDynamicProperties()
    {
        for (int i = 0; i < StateMachines.Length; i++)
        {
            StateMachineActivity newValue;
            // Bit i of the mask selects state machine i. For example, with _pausedWith = 0b0101,
            // machines 0 and 2 are Paused and 1 and 3 are Disabled. While the CPU runs, every
            // machine is Unavailable.
            if (!_targetStopped)
                newValue = StateMachineActivity.Unavailable;
            else if (_pausedWith != null)
                newValue = (_pausedWith.Value & (1u << i)) != 0 ? StateMachineActivity.Paused : StateMachineActivity.Disabled;
            else
                newValue = (_lastKnownEnableMask & (1u << i)) != 0 ? StateMachineActivity.Running : StateMachineActivity.Disabled;

            StateMachines[i].Activity = newValue;
        }
    }
    #endregion

    #region Digital clock control
    /// <summary>
    /// With no argument, the current enable bits are saved as the pause mask. With a mask, that
    /// mask is saved instead. Either way the hardware enable bits are then cleared, so the machines
    /// stop until UnpauseDebugging.
    /// </summary>
    void OnStateMachineEnableMaskChanged(uint? desiredMask = null)
    {
        _pausedWith = desiredMask ?? Interrupts.Flags;
        Interrupts.Flags = 0;
        bool isNotRestart = !desiredMask.HasValue;
        OnPIOStateChanged();
        // A halt appends a new history entry. A start with an explicit mask replaces the latest
        // entry, or adds one when the history is empty.
        _OnCycleSkipFinished(Reconstructor.Halt(_pausedWith.Value, isNotRestart ? PioStepOutcome.Halted : PioStepOutcome.Started), isNotRestart);

        if (isNotRestart)
            OverflowDataSource.AddRecord(new ResourceOccupancyRecord() { Start = (ulong)LastHistoryIndex * 1000, Length = 1 });
    }

    void UnpauseDebugging()
    {
        // Requires a saved pause mask. SetFlags writes the mask to bits 3..0 and 11..8 before the
        // saved mask is cleared.
        var desiredMask = _pausedWith ?? throw new Exception("State machine flags were not saved");
        Interrupts.SetFlags(desiredMask);
        _pausedWith = null;
        OnPIOStateChanged();
    }

    #endregion

    #region Callbacks
    private void Debugger_StopReceived(ResponseSession sender, ItemEventArgs e)
    {
        // The flag is updated at once; the rest of the handling is deferred through
        // AppHost.BeginInvoke.
        _targetStopped = true;
        // The rest runs later on the UI dispatcher, so _targetStopped may already be updated again
        // by the time OnCPUHalt runs.
        AppHost.BeginInvoke(OnCPUHalt);
    }

    private void Debugger_CommandSending(ResponseSession sender, ExecutionState2 state)
    {
        _targetStopped = false;
        AppHost.BeginInvoke(OnCPURelease);
    }

    void OnCPUHalt()
    {
        // State machines are paused only when they follow the CPU and the handling mode is Run.
        // Otherwise the enable mask is just recorded.
        if (PauseWithCPU)
        {
            if (HandlingWhenTargetRunning == StateMachineHandling.Run)
                OnStateMachineEnableMaskChanged();
        }
        else
            _lastKnownEnableMask = Interrupts.Flags;

        OnPIOStateChanged();
    }

    void OnCPURelease()
    {
        // Resumes only machines that this class paused, and only in Run mode. In other modes the
        // machines stay halted while the CPU runs.
        if (PauseWithCPU && HandlingWhenTargetRunning == StateMachineHandling.Run && _pausedWith != null)
            UnpauseDebugging();
        OnPIOStateChanged();
    }
    #endregion

    #region Helper methods
    public bool PauseWithCPU
    {
        get => _pauseWithCPU;
        set
        {
            if (_pauseWithCPU == value)
                return;
            _pauseWithCPU = value;
            // A change takes effect at once only while the CPU is stopped. While the CPU runs, it
            // is applied at the next halt or release.
            if (_targetStopped)
            {
                if (value)
                    OnStateMachineEnableMaskChanged();
                else if (_pausedWith != null)
                    UnpauseDebugging();
            }
            OnPropertyChanged(nameof(PauseWithCPU));
        }
    }

    public StateMachineHandling HandlingWhenTargetRunning
    {
        get => _stateMachineHandling;
        set
        {
            _stateMachineHandling = value;
            OnPropertyChanged(nameof(HandlingWhenTargetRunning));
            // State is raised as well, because its ResumeWithCPU value depends on this mode.
            OnPropertyChanged(nameof(State));
        }
    }
    public bool ShowFavoritesOnly
    {
        get => _showFavoritesOnly;
        set
        {
            _showFavoritesOnly = value;
            OnPropertyChanged(nameof(ShowFavoritesOnly));
            if (value)
                Watches.VisibilityFilter = w =>
                {
                    if ((w as PIOWatchItemBase)?.IsFavorite == true)
                        return ProgressPhase.Start;
                    else
                        return ProgressPhase.Build;
                };
            else
                Watches.VisibilityFilter = null;
        }
    }

    /// <summary>
    /// Gets a register specification by its offset inside the PIO MMIO area.
    /// </summary>
    /// <param name="mmioOffset">PIO-relative mmio offset</param>
    public PioRegisterDatabase.RegisterSpec FindSymbol(uint mmioOffset) => _registerDatabase.GetRegisterSpec(Index, mmioOffset);
    #endregion

    #region UI-related properties and callbacks
    public override string ToString() => Name;
    public void Dispose()
    {
        _gdb.CommandSending -= Debugger_CommandSending;
        _gdb.StopReceived -= Debugger_StopReceived;
        SignalOverrideSet.PreferencesSaving -= PreferencesController_PreferencesSaving;
        SignalOverrideSet.PreferencesUpdated -= _preferencesModel_PreferencesUpdated;
    }

    #region Debugger control
    public void Step(int numCycles)
    {
        // Row updates are held until all stepped cycles have been added.
        using (Watches.HoldRowUpdating())
        {
            var cpuCycles = Reconstructor.GetMaxStepCycles();
            // Only the overrides copy is limited to the smaller of numCycles and the reconstructor
            // maximum, while Step receives the full count. Step requires a paused state, because
            // _pausedWith.Value is read.
            var overrides = SignalOverrideSet.CreateRunningCopy(LastHistoryIndex, Math.Min(numCycles, cpuCycles));
            foreach (var i in Reconstructor.Step(numCycles, _pausedWith.Value, overrides).EnsureNotNull())
                _OnCycleSkipFinished(i, true);
        }
    }
    void _OnCycleSkipFinished(IndividualCycleData data, bool isNewCycle = true)
    {
        // A replaced entry keeps the history length unchanged, so LastHistoryIndex stays the same.
        if (isNewCycle || ObservedResourceUsage.Count == 0)
            ObservedResourceUsage.Add(data);
        else
            ObservedResourceUsage[ObservedResourceUsage.Count - 1] = data;

        OnHighlightRangeChanged(data, LastHistoryIndex, true);
    }

    void OnHighlightRangeChanged(IndividualCycleData data, int absoluteCounter, bool addIndicator)
    {
        var snapshot = State;
        foreach (var w in StateMachines)
            w.UpdateAndReturnHighlightingState(data.ForSM[w.SMID], absoluteCounter, addIndicator);
        foreach (var w in Watches.AllItemsRecursively.OfType<IPIOWatchItem>())
            w.OnStateChanged(snapshot, data, absoluteCounter, addIndicator);

        if (addIndicator)
            OnSettingsUpdated();
        _highlightedCounter = absoluteCounter;

        // The caret moves only for newly recorded cycles that did not time out.
        UpdateSourceCodeHighlighting(addIndicator && data.Result != PioStepOutcome.Timeout);
        HighlightedSpans.Spans.Clear();
        {
            // Exactly one span stays highlighted. It is green when it marks the latest entry and
            // yellow when it marks an older one.
            var span = new RealTimeSpan((ulong)_highlightedCounter * 1000, 1000);
            HighlightedSpans.Spans.Add(new SpanHighlightingController.HighlightedSpan(span,
                _highlightedCounter == LastHistoryIndex ? _activeHighlight : _savedHighlight, null));
        }
    }

    /// <summary>
    /// Should be called when some important settings updates so that watches could update the short and long captions.
    /// </summary>
    void OnSettingsUpdated()
    {
        _pinsInWatch?.RecalculateOverrides(this);
        OnPropertyChanged(nameof(ComputedOverrides));
        OnPropertyChanged(nameof(SignalOverrideCount));
    }
    #endregion

    public void ProcessPeriodicEvents()
    {
        // The enable mask is polled while the CPU runs, or while stopped but not paused by this
        // class. A failed read is recorded as mask 0.
        if (!_targetStopped || _pausedWith == null)
        {
            var oldMask = _lastKnownEnableMask;
            try
            {
                _lastKnownEnableMask = Interrupts.Flags;
            }
            catch
            {
                _lastKnownEnableMask = 0;
            }
            // State is raised only when the polled mask changes.
            if (oldMask != _lastKnownEnableMask)
                OnPropertyChanged(nameof(State));
        }
        UpdateStateMachineDynamicProperties();
    }

    int _highlightedCounter;
    /// <summary>
    /// Moves the active timing indicator by the specified number of cycles.
    /// </summary>
    public void MoveHighlight(int by) => SetHighlight(by, true);

    public void SetHighlight(int value, bool relative)
    {
        // int.MaxValue and int.MinValue jump to the newest and oldest entries. Other values are
        // clamped to 0..LastHistoryIndex. For example, a counter at 3 moved by -5 becomes 0.
        const int MoveAllTheWayRight = int.MaxValue, MoveAllTheWayLeft = int.MinValue;
        if (value == MoveAllTheWayRight)
            _highlightedCounter = LastHistoryIndex;
        else if (value == MoveAllTheWayLeft)
            _highlightedCounter = 0;
        else
        {
            if (relative)
                _highlightedCounter += value;
            else
                _highlightedCounter = value;
            if (_highlightedCounter < 0)
                _highlightedCounter = 0;
            if (_highlightedCounter > LastHistoryIndex)
                _highlightedCounter = LastHistoryIndex;
        }

        // With an empty history, the clamped counter 0 equals Count, so nothing is redrawn.
        if (_highlightedCounter >= ObservedResourceUsage.Count)
            return;
        OnHighlightRangeChanged(ObservedResourceUsage[_highlightedCounter], _highlightedCounter, false);
    }

    public void EnableAndStartDebuggingPIOs(uint smMask)
    {
        // The field is set directly so that the PauseWithCPU setter's own pausing logic does not
        // run before the explicit mask is applied.
        _pauseWithCPU = true;
        OnPropertyChanged(nameof(PauseWithCPU));
        OnStateMachineEnableMaskChanged(smMask);
    }
    #endregion

    #region Source code highlighting
    CodeHighlightingController _CPUHighlighting;
    public bool HighlightCodeLocations
    {
        get => _CPUHighlighting != null;
        set
        {
            if (HighlightCodeLocations == value)
                return;
            // Turning highlighting off disposes the controller. Turning it on creates a fresh
            // controller and immediately fills it.
            ActionDisposable.DisposeAndClear(ref _CPUHighlighting);
            if (value)
                _CPUHighlighting = new CodeHighlightingController();
            OnPropertyChanged(nameof(HighlightCodeLocations));
            UpdateSourceCodeHighlighting(true);
        }
    }

    public EmbeddedDebugSubsystemPreferences.PIOSignalOverride[] SignalOverrides
    {
        get => SignalOverrideSet.Overrides;
        set
        {
            // Each non-null override is stamped to take effect from the latest history index.
            if (value != null)
                foreach (var o in value.WhereNotNull())
                    o.FirstCycle = LastHistoryIndex;
            SignalOverrideSet.Overrides = value;
        }
    }

    void UpdateSourceCodeHighlighting(bool setCaret = false)
    {
        if (_CPUHighlighting == null)
            return;
        // When not paused, all highlighted locations are cleared.
        if (_pausedWith == null)
        {
            _CPUHighlighting?.SetHighlightedSourceLocations(new CodeHighlightingController.HighlightedSourceLocation[0]);
            return;
        }

        var colors = VisualGDBSettings.ParseColorList(AppHost.ActionRunner.Settings.Embedded.LiveVariables.DefaultColors);
        var span = new List<CodeHighlightingController.HighlightedSourceLocation>();
        bool caretMoved = false;
        for (int i = 0; i < StateMachines.Length; i++)
        {
            if (StateMachines[i].Activity != StateMachineActivity.Paused)
                continue;
            var pc = StateMachines[i].ExecutionController.SourceLocation;
            if (!pc.IsValid)
                continue;
            // Colors are assigned by state machine number, wrapping around the configured list.
            // Locations are dimmed while an older history entry is selected.
            span.Add(new CodeHighlightingController.HighlightedSourceLocation { Color = colors[i % colors.Length], Start = pc, Tooltip = $"SM#{i}", IsDimmed = _highlightedCounter != LastHistoryIndex });
            // The editor opens only at the first paused state machine that has a valid source
            // location.
            if (!caretMoved && setCaret)
            {
                caretMoved = true;
                AppHost.ActionRunner.ActiveSession.OpenSolutionRelativePath(pc.File, pc.Line, -1, CsvOpenMode.OpenInEditor);
            }
        }
        _CPUHighlighting?.SetHighlightedSourceLocations(span.ToArray());
    }
    #endregion

    /// <summary>
    /// Discards the accumulated cycle history and the data collected by the watches.
    /// </summary>
    public void DiscardCollectedData()
    {
        // Only watches whose data source is a scalar real-time source are cleared.
        foreach (var w in Watches.AllItemsRecursively.OfType<PIOWatchItemBase>())
            (w.TimedDataSource as IScalarRealtimeDataSource)?.DiscardCollectedData();
        ObservedResourceUsage.Clear();
    }

    public void RequestTargetBreakIn()
    {
        _gdb.RequestBreakIn();
    }

    public class InterruptFlags
    {
        PioDebugger _debugger;
        int _offset;

        public InterruptFlags(PioDebugger debugger, int offset)
        {
            _debugger = debugger;
            _offset = offset;
        }

        /// <summary>
        /// Bits 3..0 of the register at _offset. PioDebugger uses them as the state machine enable
        /// mask.
        /// </summary>
        public uint Flags
        {
            get => _debugger.ReadBits(_offset, 0, 0xF);
            set => _debugger.WriteBits(_offset, 0, 0xF, value);
        }

        public void SetFlags(uint flags)
        {
            // Writes the same 4-bit value into bits 3..0 and 11..8. For example, flags 0b0101
            // writes 0x505 under mask 0xF0F, leaving all other bits unchanged.
            _debugger.WriteBits(_offset, 0, 0xF0F, flags | flags << 8);
        }
    }
}
