using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.Embedded.Tracing;
using VisualGDB.Backend.LinuxProfiler.CoverageReportReader;
using VisualGDB.Backend.Subsystems.Debugging;

internal class EmbeddedTraceClient : ObservableBase, IDisposable, IEmbeddedCodeCoverageInformationSource, ICoverageFunctionFinder, ISnapshotProvider, IEmbeddedCoverageController
{
    private int recentCodeHighlightingPeriod;
    private HashSet<DynamicLine> currentDisassemblySegment;
    private readonly EmbeddedTraceSettings settings;
    private readonly GdbSession2 textProvider;
    private readonly IInstructionTracer tracer;
    private readonly int instructionSize;
    private readonly CodeSection[] allSections;
    private readonly EmbeddedStepper stepper;
    private readonly TracingStatistics stats;
    private FunctionMap functionMap;
    private string debugAddressValue;
    private ManualResetEvent stopEvent;
    private IStatisticalInstructionTracer statsTracer;
    private Thread pollingThread;
    private readonly TracedSymbolContext[] sortedSymbols;
    private bool isSuspended;

    public int RecentCodeHighlightingPeriod
    {
        get
        {
            return this.recentCodeHighlightingPeriod;
        }

        set
        {
            this.recentCodeHighlightingPeriod = value;
        }
    }
    private IEnumerable<TracedSymbolContext> allSymbols
    {
        get
        {
            return this.allSections.SelectMany(a => a.symbols);
        }
    }
    IEmbeddedCodeCoverageInformationSource IEmbeddedCoverageController.CoverageInfo
    {
        get
        {
            return this;
        }
    }
    ITracedEmbeddedSymbol[] IEmbeddedCodeCoverageInformationSource.AllSymbols
    {
        get
        {
            ITracedEmbeddedSymbol[] result = this.allSymbols.ToArray();
            return result;
        }
    }
    ISnapshotProvider IEmbeddedCoverageController.DisassemblyAdornmentManager
    {
        get
        {
            return this;
        }
    }
    public event EventHandler SymbolCoverageUpdated;
    public EmbeddedStepper Stepper
    {
        get
        {
            return this.stepper;
        }
    }
    public static System.Windows.Media.Color GetFadeColor(System.DateTime lastHit, double period)
    {
        int minOpacity = AppHost.ActionRunner.Settings.Common.Profiling.LiveCodeCoverageMinOpacity;
        int maxOpacity = AppHost.ActionRunner.Settings.Common.Profiling.LiveCodeCoverageMaxOpacity;
        if (lastHit == System.DateTime.MinValue)
        {
            return ColorPalette.RedWithAlpha(minOpacity);
        }
        if (period == 0.0)
        {
            return ColorPalette.GreenWithAlpha(minOpacity);
        }
        System.TimeSpan age = System.DateTime.Now - lastHit;
        double relativeAge = System.Math.Min(age.TotalSeconds, period);
        double relativeHeat = 1.0 - relativeAge / period;
        return ColorPalette.GreenWithAlpha(minOpacity + (int)((maxOpacity - minOpacity) * relativeHeat));
    }
    public StatisticsEntry[] GlobalStatistics
    {
        get
        {
            return this.stats.Entries;
        }
    }
    public string ResolveSourceFile(string path)
    {
        return this.functionMap.SourceResolver.Resolve(path);
    }
    public EmbeddedTraceClient(string elfFile, GdbSession2 disassemblyTextProvider, IInstructionTracer tracer, EmbeddedTraceSettings s, string target)
    {
        this.currentDisassemblySegment = new HashSet<DynamicLine>();
        this.stats = new TracingStatistics();
        this.stopEvent = new ManualResetEvent(false);
        this.settings = s;
        this.textProvider = disassemblyTextProvider;
        this.tracer = tracer;
        this.instructionSize = tracer.InstructionSizeInBytes;
        List<LineInfoDecoder.LineEntry> allLines = new List<LineInfoDecoder.LineEntry>();
        using (DwarfReader reader = new DwarfReader(elfFile, (ElfBase.LoadCallback)null, (ElfSection[])null, false))
        {
            FdeIndex symbolIndex = reader.BuildSymbols(SymbolSource.ElfSymbols, FileFlags.Read | FileFlags.Hidden2, ResolverOptions.Default, null, null);
            this.allSections = reader.AllSections.Where(a => a.IsExecutable && a.IsAllocated).Select(a => new CodeSection(this, a, symbolIndex, this.instructionSize)).ToArray();
            TracedSymbolContext[] symbols = this.allSections.SelectMany(a => a.symbols).Where(a => a.Size != 0).OrderBy(a => a.Address).ToArray();
            LineInfoDecoder.LineEntry[] lines = symbolIndex.UnitList.Units.SelectMany(a => (a.LineProgram?.Lines).EnsureNotNull()).OrderBy(a => a.Address).ToArray();
            int symbolIndexPos = 0;
            int lineIndex = 0;
            while (symbolIndexPos < symbols.Length && lineIndex < lines.Length)
            {
                TracedSymbolContext sym = symbols[symbolIndexPos];
                LineInfoDecoder.LineEntry line = lines[lineIndex];
                ulong symbolEndAddress = sym.Address + sym.Size;
                if (line.Address < sym.Address)
                {
                    lineIndex++;
                }
                else if (symbolEndAddress <= line.Address)
                {
                    symbolIndexPos++;
                }
                else
                {
                    if (!line.HasFlag(LineInfoDecoder.LineEntryFlags.EndSequence))
                    {
                        allLines.Add(line);
                        sym.AttachLineObject(line);
                    }

                    lineIndex++;
                }
            }
            this.sortedSymbols = symbols.ToArray();
        }
        this.functionMap = new FunctionMap(allLines, this.sortedSymbols);
        this.stepper = new EmbeddedStepper(tracer, this.functionMap, disassemblyTextProvider, elfFile, target);
        Diagnostics2.Log.Info(string.Format("Tracing client created. {0} sections, {1} symbols, {2} line records", this.allSections.Length, this.functionMap.SortedSymbols.Length, this.functionMap.SortedLines.Length));
    }
    public void Dispose()
    {
        Stepper.Dispose();
        if (this.settings.CoverageReportDirectory != null)
        {
            try
            {
                string dir = this.settings.CoverageReportDirectory;
                System.DateTime now = System.DateTime.Now;
                string path = Path.Combine(dir, NativePath.SanitizeName(now.ToString(), NativePath.SanitizeOptions.Default)) + ".scovreport";
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (Diagnostics2.Log.Measure("Creating " + path, -1))
                {
                    using (CoverageReportWriter w = new CoverageReportWriter(path))
                    {
                        foreach (TracedSymbolContext sym in this.allSymbols.OrderBy(a => a.Name))
                        {
                            w.AddFunction(sym.Name, sym.DefinitionLocation.File, sym.DefinitionLocation.Line + 1, sym.CallCount, sym.LineCoverage, default(CoverageSummary));
                        }

                        IGrouping<string, LineInfoDecoder.LineEntry>[] groups = this.functionMap.SortedLines.GroupBy(a => a.File.FullPath).ToArray();
                        w.StartFileList(groups.Length);
                        foreach (IGrouping<string, LineInfoDecoder.LineEntry> g in groups)
                        {
                            const int maxLogicalLinesPerFile = 65536;
                            int sourceLines = g.MaxOrDefault(a => a.Line).GetValueOrDefault();
                            int logicalLines = Math.Min(maxLogicalLinesPerFile, sourceLines + 1);
                            FileLineList list = new FileLineList() { FilePath = g.Key, Lines = new LineEntry[logicalLines] };
                            LineEntry[] lines = list.Lines;
                            for (int i = 0; i < lines.Length; i++)
                            {
                                lines[i].Runs = -1;
                            }

                            CodeSection currentSegment = null;
                            foreach (LineInfoDecoder.LineEntry lr in g)
                            {
                                if (lr.Line < logicalLines)
                                {
                                    if (currentSegment?.range?.Contains(lr.Address) != true)
                                    {
                                        currentSegment = this.allSections.FirstOrDefault(a => a.range.Contains(lr.Address));
                                    }

                                    int sectionOffset;
                                    if (currentSegment != null && currentSegment.range.TryGetOffset(lr.Address, out sectionOffset))
                                    {
                                        lines[lr.Line].Runs = (long)currentSegment.GetExecutionCount(sectionOffset);
                                    }
                                }
                            }
                            w.AddFile(list);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Diagnostics2.Log.Error(e, "failed to create a trace-based coverage report");
            }
        }
        this.stopEvent.Set();
        if (this.pollingThread?.Join(500) == false)
        {
            AppHost.DisposeTracer(this.tracer);
        }
    }
    public event Action Changed;
    public string DebugAddress
    {
        get;
        set;
    }
    public string DebugAddressValue
    {
        get
        {
            return this.debugAddressValue;
        }

        set
        {
            this.debugAddressValue = value;
            OnPropertyChanged("DebugAddressValue");
        }
    }
    private void PollingThread()
    {
        try
        {
            do
            {
                try
                {
                    if (IsSuspended && this.statsTracer != null)
                    {
                        this.statsTracer.Stop();
                        ((IDisposable)this.statsTracer).Dispose();
                        this.statsTracer = null;
                    }
                    else if (!IsSuspended && this.statsTracer == null)
                    {
                        this.statsTracer = this.tracer.StartStatisticalTracing();
                    }

                    if (IsSuspended || this.statsTracer == null)
                    {
                        continue;
                    }
                    System.DateTime start = System.DateTime.Now;
                    ulong? debugAddress = KeyValueSplitter.TryParseNumber(this.DebugAddress);
                    foreach (CodeSection sec in this.allSections)
                    {
                        InstructionStatisticsType flags = InstructionStatisticsType.Exec;
                        if (debugAddress.HasValue && sec.range.Contains(debugAddress.Value))
                        {
                            flags |= InstructionStatisticsType.Exec | InstructionStatisticsType.Fetch | InstructionStatisticsType.Skip;
                        }

                        InstructionRangeStatistics counts = this.statsTracer.QueryInstructionRangeStatistics(flags, sec.range.Start, (int)sec.range.Size);
                        if (counts.Exec.PerOffset == null)
                        {
                            throw new System.Exception("Instruction tracer did not return exec counts");
                        }

                        int debugInstructionOffset;
                        if (debugAddress.HasValue && sec.range.TryGetOffset(debugAddress.Value, out debugInstructionOffset))
                        {
                            int debugInstructionIndex = debugInstructionOffset / this.instructionSize;
                            string debugLine = string.Format("[={0} + 0x{1}]", sec.range.Name, debugInstructionOffset);
                            if ((counts.Exec.PerOffset != null) && (debugInstructionIndex < counts.Exec.PerOffset.Length))
                            {
                                debugLine = debugLine + string.Format(" exec={0}", counts.Exec.PerOffset[debugInstructionIndex]);
                            }

                            if ((counts.Fetch.PerOffset != null) && (debugInstructionIndex < counts.Fetch.PerOffset.Length))
                            {
                                debugLine = debugLine + string.Format(" fetch={0}", counts.Fetch.PerOffset[debugInstructionIndex]);
                            }

                            if ((counts.Skip.PerOffset != null) && (debugInstructionIndex < counts.Skip.PerOffset.Length))
                            {
                                debugLine = debugLine + string.Format(" skip={0}", counts.Skip.PerOffset[debugInstructionIndex]);
                            }

                            this.DebugAddressValue = debugLine;
                        }

                        sec.UpdateCounts(counts);
                        foreach (TracedSymbolContext sym in sec.symbols)
                        {
                            FdeIndex.Symbol2 symbol = sym.Symbol;
                            ulong symbolOffset = (symbol.Address - sec.range.Start) / (uint)this.instructionSize;
                            ulong callCount;
                            if (symbolOffset < (ulong)counts.Exec.PerOffset.Length)
                            {
                                callCount = counts.Exec.PerOffset[symbolOffset];
                            }
                            else
                            {
                                callCount = 0;
                            }

                            sym.UpdateInvocationCount(callCount);
                        }

                        this.stats.instructionsExecuted.RawValue = counts.Exec.Total;
                    }
                    System.TimeSpan time = System.DateTime.Now - start;
                    this.stats.updateCount.RawValue++;
                    this.stats.averageUpdateTime.TotalTime += time;
                    this.SymbolCoverageUpdated?.Invoke(this, EventArgs.Empty);
                }
                catch (System.Exception e)
                {
                    Diagnostics2.Log.Error(e, "failed to update instruction trace statistics");
                }
            }
            while (!this.stopEvent.WaitOne(AppHost.ActionRunner.Settings.Embedded.Profiler.TracePollPeriod));
        }
        finally
        {
            AppHost.DisposeTracer(this.tracer);
        }
    }
    public void StartTracing()
    {
        if (this.statsTracer != null)
        {
            throw new System.Exception("Instruction tracing already started");
        }

        this.statsTracer = this.tracer.StartStatisticalTracing();
        this.pollingThread = new System.Threading.Thread(this.PollingThread);
        this.pollingThread.Start();
        Stepper.SyncAllFlags();
    }
    public bool IsSuspended
    {
        get
        {
            return this.isSuspended;
        }

        set
        {
            this.isSuspended = value;
            OnPropertyChanged("IsSuspended");
        }
    }
    public IRecentLinesSnapshot RecentLinesSnapshot
    {
        get
        {
            return null;
        }
    }
    public bool SupportsRecentLines
    {
        get
        {
            return false;
        }
    }
    private static bool IsSameFile(string a, string b)
    {
        try
        {
            if (a == null || b == null)
            {
                return false;
            }

            return StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFullPath(a), Path.GetFullPath(b)) == 0;
        }
        catch
        {
            return false;
        }
    }
    public List<FileLineList> GetFunctionsInPotentiallyMatchingFiles(string filePath)
    {
        Diagnostics2.Log.Info("Querying line highlights for " + filePath + "...");
        LineInfoDecoder.LineEntry[] lines = (from a in this.functionMap.SortedLines
                                             where IsSameFile(a.File.OriginalPath, filePath)
                                             select a).ToArray();
        TracedSymbolContext[] symbols = (from a in this.allSymbols
                                         where IsSameFile(a.DefinitionLocation.File, filePath)
                                         select a).ToArray();
        Diagnostics2.Log.Info(string.Format("Found {0} matching line records and {1} symbol records", lines.Length, symbols.Length));
        const int MaxLogicalLinesPerFile = 65536;
        int sourceLines = lines.MaxOrDefault(a => a.Line).GetValueOrDefault();
        int symbolLines = symbols.MaxOrDefault(a => a.DefinitionLocation.Line + 1).GetValueOrDefault();
        int logicalLines = Math.Min(MaxLogicalLinesPerFile, Math.Max(sourceLines, symbolLines)) + 1;
        FileLineList result = new FileLineList() { FilePath = filePath, Lines = new LineEntry[logicalLines] };
        LineEntry[] resultLines = result.Lines;
        for (int i = 0; i < resultLines.Length; i++)
        {
            resultLines[i].Runs = -1;
        }

        CodeSection currentSegment = null;
        foreach (LineInfoDecoder.LineEntry line in lines)
        {
            if (line.Line < logicalLines)
            {
                if (currentSegment?.range?.Contains(line.Address) != true)
                {
                    currentSegment = this.allSections.FirstOrDefault(a => a.range.Contains(line.Address));
                }

                int sectionOffset;
                if (currentSegment != null && currentSegment.range.TryGetOffset(line.Address, out sectionOffset))
                {
                    if (resultLines[line.Line].OptionalDynamicLine == null)
                    {
                        resultLines[line.Line].OptionalDynamicLine = new DynamicLine(this, currentSegment, sectionOffset);
                    }
                    else
                    {
                        ((DynamicLine)resultLines[line.Line].OptionalDynamicLine).AddReference(currentSegment, sectionOffset);
                    }
                }
            }
        }
        foreach (TracedSymbolContext sym in symbols)
        {
            int line = sym.DefinitionLocation.Line;
            if (line < resultLines.Length)
            {
                resultLines[line].DeclaredFunctions = resultLines[line].DeclaredFunctions.AppendSlow<IFunctionEntry>(sym);
            }
        }
        Diagnostics2.Log.Info(string.Format("Returning a list of {0} line highilghting entries", result.Lines?.Length));
        return new List<FileLineList>() { result };
    }
    public List<CodeOnlyStackFrame> GetSnapshots(ulong address)
    {
        CodeSection section = this.allSections.FirstOrDefault(a => a.range.Contains(address));
        int sectionOffset;
        if (section == null || !section.range.TryGetOffset(address, out sectionOffset))
        {
            return null;
        }

        DynamicLine state = new DynamicLine(this, section, sectionOffset);
        return new List<CodeOnlyStackFrame>() { FrameSupportMethods.CreateForSnapshot(state, string.Format("0x{0:x8}", address)) };
    }
    public void FireUpdateEvents(CoverageUpdateType k)
    {
        if (k == CoverageUpdateType.EndPeriodic)
        {
            if (RecentCodeHighlightingPeriod > 0)
            {
                foreach (DynamicLine line in this.currentDisassemblySegment)
                {
                    line.UpdateColor();
                }
            }

            return;
        }

        foreach (TracedSymbolContext sym in this.allSymbols)
        {
            sym.RaiseUpdateStatisticsEvent();
        }

        OnPropertyChanged("GlobalStatistics");
    }

    public class TracingStatistics
    {
        public readonly AverageTimeStatisticsEntry averageUpdateTime;
        public readonly SimpleStatisticsEntry<int> updateCount = new SimpleStatisticsEntry<int>("Update count:");
        public SimpleStatisticsEntry<ulong> instructionsExecuted = new SimpleStatisticsEntry<ulong>("Instructions executed:");

        public TracingStatistics()
        {
            this.averageUpdateTime = new AverageTimeStatisticsEntry("Average update time:", this.updateCount);
        }

        public virtual StatisticsEntry[] Entries
        {
            get
            {
                return new StatisticsEntry[] { this.updateCount, this.averageUpdateTime, this.instructionsExecuted };
            }
        }
    }

    public class CodeSection
    {
        private EmbeddedTraceClient owner;
        private readonly int instructionSize;
        public ElfBase.AddressInfo2 range;
        private SectionSlot[] slots;
        public List<TracedSymbolContext> symbols = new List<TracedSymbolContext>();
        private object syncRoot = new object();

        public string ResolveFile(string path)
        {
            return this.owner.ResolveSourceFile(path);
        }

        public CodeSection(EmbeddedTraceClient owner, ElfBase.AddressInfo2 range, FdeIndex symbolIndex, int instructionSize)
        {
            this.owner = owner;
            this.instructionSize = instructionSize;
            if (this.instructionSize == 0)
            {
                throw new Exception("Invalid tracer instruction size");
            }
            this.slots = new SectionSlot[range.Size / (uint)this.instructionSize];
            this.range = range;
            foreach (FdeIndex.Symbol2 symbol in symbolIndex.Symbols)
            {
                if (range.Contains(symbol.Address))
                {
                    TracedSymbolContext context = new TracedSymbolContext(this, symbol);
                    if (context.Address != 0 && context.Address != ulong.MaxValue)
                    {
                        this.symbols.Add(context);
                    }
                }
            }
        }

        public override string ToString()
        {
            return this.range.Name;
        }

        public void UpdateCounts(InstructionRangeStatistics statistics)
        {
            if ((statistics.Exec.PerOffset?.Length ?? 0) == 0)
            {
                return;
            }
            lock (this.syncRoot)
            {
                this.EnsureCapacity(statistics.Exec.PerOffset.Length);
                for (int i = 0; i < statistics.Exec.PerOffset.Length; i++)
                {
                    if (this.slots[i].executionCount != statistics.Exec.PerOffset[i])
                    {
                        this.slots[i].executionCount = statistics.Exec.PerOffset[i];
                        this.slots[i].changeHandler?.Invoke(this.range.Start + (uint)(i * this.instructionSize), statistics.Exec.PerOffset[i]);
                    }
                }
            }
        }

        private void EnsureCapacity(int count)
        {
            if (this.slots == null)
            {
                this.slots = new SectionSlot[count];
                return;
            }
            if (this.slots.Length < count)
            {
                Array.Resize(ref this.slots, count);
            }
        }

        public void Subscribe(int offset, CountChangedHandler handler, bool notifyNow = true)
        {
            int index;
            ulong count;
            lock (this.syncRoot)
            {
                index = offset / this.instructionSize;
                this.EnsureCapacity(index + 1);
                if (handler != null)
                {
                    this.slots[index].changeHandler += handler;
                }
                count = this.slots[index].executionCount;
            }
            if (notifyNow && handler != null)
            {
                handler(this.range.Start + (uint)offset, count);
            }
        }

        public void Unsubscribe(int offset, CountChangedHandler handler)
        {
            lock (this.syncRoot)
            {
                int index = offset / this.instructionSize;
                this.EnsureCapacity(index + 1);
                if (handler != null)
                {
                    this.slots[index].changeHandler -= handler;
                }
            }
        }

        public CoverageSummary GetCoverageSummary(List<LineInfoDecoder.LineEntry> lines)
        {
            CoverageSummary summary = default(CoverageSummary);
            lock (this.syncRoot)
            {
                if (this.instructionSize != 0 && this.slots != null)
                {
                    foreach (LineInfoDecoder.LineEntry line in lines.EnsureNotNull())
                    {
                        int offset;
                        if (this.range.TryGetOffset(line.Address, out offset) && offset / this.instructionSize < this.slots.Length)
                        {
                            summary.Total++;
                            if (this.slots[offset / this.instructionSize].executionCount > 0)
                            {
                                summary.Covered++;
                            }
                        }
                    }
                }
            }
            return summary;
        }

        public ulong GetExecutionCount(int offset)
        {
            lock (this.syncRoot)
            {
                if (offset / this.instructionSize < this.slots.Length)
                {
                    return this.slots[offset / this.instructionSize].executionCount;
                }
                return 0;
            }
        }

        private struct SectionSlot
        {
            public ulong executionCount;
            public CountChangedHandler changeHandler;
        }

        public delegate void CountChangedHandler(ulong address, ulong count);
    }

    public class DynamicLineBase : ObservableBase, IDynamicHighlightedLine, INotifyPropertyChanged
    {
        protected int lineHits;
        protected System.DateTime lastHitTime;
        private System.Windows.Media.Color color = ColorPalette.CodeCoverageRed;

        public System.Windows.Media.Color Color
        {
            get
            {
                return this.color;
            }

            set
            {
                if (this.color.Equals(value))
                {
                    return;
                }
                this.color = value;
                OnPropertyChanged("Color");
            }
        }

        protected virtual int HighlightPeriod
        {
            get
            {
                return 0;
            }
        }

        protected bool IsTimed
        {
            get
            {
                return this.HighlightPeriod != 0;
            }
        }

        protected bool IsHighlighted
        {
            get;
            private set;
        }

        public void UpdateColor()
        {
            this.IsHighlighted = this.IsTimed;
            if (!this.IsHighlighted)
            {
                if (this.lineHits == 0)
                {
                    Color = ColorPalette.CodeCoverageRed;
                    return;
                }
                Color = ColorPalette.CodeCoverageGreen;
                return;
            }
            Color = GetFadeColor(this.lineHits == 0 ? System.DateTime.MinValue : this.lastHitTime, this.HighlightPeriod / 1000d);
        }

        protected bool IsShown
        {
            get;
            private set;
        }

        public void OnLineShownOrHidden(bool shown)
        {
            if (shown == this.IsShown)
            {
                return;
            }
            this.IsShown = shown;
            OnShownChanged(shown);
        }

        protected virtual void OnShownChanged(bool shown)
        {
        }
    }

    private class DynamicLine : DynamicLineBase
    {
        private EmbeddedTraceClient owner;
        private LineAnchor anchor;
        private List<LineAnchor> extraAnchors;
        private bool recordHitTime;

        public DynamicLine(EmbeddedTraceClient owner, CodeSection section, int offset)
        {
            this.owner = owner;
            this.anchor = new LineAnchor() { section = section, offset = offset };
            this.UpdateColor();
            this.recordHitTime = true;
        }

        public void AddReference(CodeSection section, int offset)
        {
            if (this.extraAnchors == null)
            {
                this.extraAnchors = new List<LineAnchor>();
            }
            this.extraAnchors.Add(new LineAnchor() { section = section, offset = offset });
        }

        private void OnCountChanged(ulong address, ulong count)
        {
            if (count == 0)
            {
                return;
            }
            int previousHits = Interlocked.Exchange(ref this.lineHits, 1);
            if (this.recordHitTime)
            {
                this.lastHitTime = System.DateTime.Now;
            }
            if (this.owner.RecentCodeHighlightingPeriod > 0)
            {
                this.UpdateColor();
                return;
            }
            if (previousHits == 0)
            {
                Color = ColorPalette.CodeCoverageGreen;
            }
        }

        protected override void OnShownChanged(bool shown)
        {
            if (shown)
            {
                this.recordHitTime = false;
                this.owner.currentDisassemblySegment.Add(this);
                this.anchor.Attach(this);
                foreach (LineAnchor extra in this.extraAnchors.EnsureNotNull())
                {
                    extra.Attach(this);
                }
                this.recordHitTime = true;
            }
            else
            {
                this.owner.currentDisassemblySegment.Remove(this);
                this.anchor.Detach(this);
                foreach (LineAnchor extra in this.extraAnchors.EnsureNotNull())
                {
                    extra.Detach(this);
                }
            }
            base.OnShownChanged(shown);
        }

        protected override int HighlightPeriod
        {
            get
            {
                return this.owner.RecentCodeHighlightingPeriod;
            }
        }

        private struct LineAnchor
        {
            public CodeSection section;
            public int offset;

            public void Attach(DynamicLine line)
            {
                this.section.Subscribe(this.offset, new CodeSection.CountChangedHandler(line.OnCountChanged), true);
            }

            public void Detach(DynamicLine line)
            {
                this.section.Unsubscribe(this.offset, new CodeSection.CountChangedHandler(line.OnCountChanged));
            }
        }
    }
}
