/*
 * Builds an in-memory RTX target from struct types, an osRtxInfo variable tree and a byte map of
 * its heap. The RTX live watch plug-in is driven over this target both directly through its node
 * source and through LiveWatchController's plug-in page. The heap is a chain of mem_block_s
 * headers that follows an 8-byte mem_head_t. Each block's info field holds its size, with bit 0
 * marking the block as used, and a used block's object starts 8 bytes after its header. Tests
 * change single bytes between updates to see how the node lists follow the memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Text;
using RTXThreadPlugin.LiveWatch;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using VisualGDBExtensibility.LiveWatch;
using Xunit;

/// <summary>
/// The RTX live watch page, driven the way the core drives a plug-in: it creates the plug-in,
/// asks it for a node source over the program's symbols and the target's memory, and polls it.
/// The target here is a memory image of a 32-bit RTX program.
/// </summary>
public class LiveWatchPluginTests
{
    class Member : IPinnedVariableStructMember
    {
        public string Name { get; set; }
        public uint Offset { get; set; }
        public int Size { get; set; }
    }

    class StructType : IPinnedVariableStructType
    {
        public Member[] Members;
        public StructType(params (string name, uint offset, int size)[] members) => Members = members.Select(m => new Member { Name = m.name, Offset = m.offset, Size = m.size }).ToArray();
        /// <summary>
        /// Returns null for an unknown member, unless throwIfMissing is set, in which case it
        /// throws with the member's name.
        /// </summary>
        public IPinnedVariableStructMember LookupMember(string name, bool throwIfMissing = false) => Members.FirstOrDefault(m => m.Name == name) ?? (throwIfMissing ? throw new Exception(name) : null);
        public IPinnedVariableStructMember[] AllMembers => Members;
    }

    class Variable : IPinnedVariable
    {
        public string UserFriendlyName { get; set; }
        public ulong Address { get; set; }
        public int Size { get; set; }
        public PinnedVariableType Type => PinnedVariableType.Struct;
        public Dictionary<string, Variable> Children = new Dictionary<string, Variable>();
        /// <summary>
        /// Returns the new child, so nested members can be built in one chained call.
        /// </summary>
        public Variable Add(string name, ulong address, int size) => Children[name] = new Variable { UserFriendlyName = name, Address = address, Size = size };
        public IPinnedVariable[] LookupChildren(ulong address) => Children.Values.ToArray();
        public IPinnedVariable LookupSpecificChild(string name, ulong address = 0, bool throwIfNotFound = false) => Children.TryGetValue(name, out var v) ? v : null;
    }

    class Target : ILiveWatchEngine, ILiveSymbolParser, ILiveMemoryManager
    {
        /// <summary>
        /// A sparse byte map of the target.
        /// </summary>
        public readonly Dictionary<ulong, byte> Bytes = new Dictionary<ulong, byte>();
        public readonly Dictionary<string, IPinnedVariable> Variables = new Dictionary<string, IPinnedVariable>();
        public readonly Dictionary<string, IPinnedVariableType> Types = new Dictionary<string, IPinnedVariableType>();

        /// <summary>
        /// Stores each byte separately, so a later write overwrites only the bytes it covers.
        /// </summary>
        public void Write(ulong address, params byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
                Bytes[address + (ulong)i] = data[i];
        }

        /// <summary>
        /// Stores the value in the host's byte order through BitConverter.
        /// </summary>
        public void Write32(ulong address, uint value) => Write(address, BitConverter.GetBytes(value));

        public ILiveSymbolParser Symbols => this;
        public ILiveMemoryManager Memory => this;
        public IPinnedVariable LookupVariable(string name) => Variables.TryGetValue(name, out var v) ? v : null;
        public IPinnedVariableType LookupType(string name) => Types.TryGetValue(name, out var t) ? t : null;

        public LiveVariableValue ReadMemory(ulong address, int size)
        {
            var data = new byte[size];
            // Unwritten addresses read as 0, which covers fields never set, such as stack_size.
            for (int i = 0; i < size; i++)
                data[i] = Bytes.TryGetValue(address + (ulong)i, out var b) ? b : (byte)0;
            return new LiveVariableValue(DateTime.Now, data);
        }
    }

    /// <summary>
    /// Pool is the heap's mem_head_t; the thread object lies 8 bytes after the first block header
    /// at 0x2008, and the mutex object lies 8 bytes after its header at MutexBlock.
    /// </summary>
    const uint Pool = 0x2000, ThreadObject = 0x2010, MutexBlock = 0x2060, MutexObject = 0x2068;

    static Target MakeTarget()
    {
        var t = new Target();
        // Each object type has a 4-byte header of id, state, flags and attr, then a name pointer
        // at 4, then the priority or lock byte at 8.
        t.Types["osRtxThread_t"] = new StructType(("id", 0, 1), ("state", 1, 1), ("flags", 2, 1), ("attr", 3, 1), ("name", 4, 4), ("priority", 8, 1), ("stack_size", 12, 4));
        t.Types["osRtxMutex_t"] = new StructType(("id", 0, 1), ("state", 1, 1), ("flags", 2, 1), ("attr", 3, 1), ("name", 4, 4), ("lock", 8, 1));
        t.Types["mem_head_t"] = new StructType(("size", 0, 4), ("used", 4, 4));
        t.Types["mem_block_s"] = new StructType(("next", 0, 4), ("info", 4, 4));

        // Member addresses are absolute: kernel is at 0x1008, the running thread pointer at 0x1020
        // and the heap pointer at 0x1030.
        var info = new Variable { UserFriendlyName = "osRtxInfo", Address = 0x1000, Size = 0x40 };
        var kernel = info.Add("kernel", 0x1008, 8);
        kernel.Add("state", 0x1008, 1);
        kernel.Add("tick", 0x100C, 4);
        info.Add("thread", 0x1020, 8).Add("run", 0x1020, 8).Add("curr", 0x1020, 4);
        info.Add("mem", 0x1030, 4).Add("common", 0x1030, 4);
        t.Variables["osRtxInfo"] = info;

        // Kernel state 2 shows as "Running" and the tick as 1234; thread.run.curr points at the
        // thread object, and mem.common points at the heap.
        t.Write(0x1008, 2);
        t.Write32(0x100C, 1234);
        t.Write32(0x1020, ThreadObject);
        t.Write32(0x1030, Pool);

        // The heap head holds 0x100 = 256 bytes in total and 0x40 = 64 used, the figures the Heap
        // node reports.
        t.Write32(Pool, 0x100);
        t.Write32(Pool + 4, 0x40);
        // A used block with a thread, a free block, a used block with a mutex, and the last block.
        t.Write32(0x2008, 0x2040);
        // Size 0x38 with bit 0 set marks this block as used, and it holds the thread object.
        t.Write32(0x200C, 0x38 | 1);
        // The header bytes are id, state 2, flags 0 and attr 1; state 2 shows as Running and attr
        // 1 as Joinable.
        t.Write(ThreadObject, 0xF1, 2, 0, 1);
        t.Write32(ThreadObject + 4, 0x3000);
        t.Write(ThreadObject + 8, 24);
        t.Write32(0x2040, MutexBlock);
        // 0x20 with bit 0 clear marks this block as free, so it contributes no object.
        t.Write32(0x2044, 0x20);
        t.Write32(MutexBlock, 0x2080);
        t.Write32(MutexBlock + 4, 0x20 | 1);
        t.Write(MutexObject, 0xF5, 1, 0, 0);
        t.Write32(MutexObject + 4, 0x3010);
        t.Write(MutexObject + 8, 1);
        // A zero next pointer ends the chain.
        t.Write32(0x2080, 0);
        t.Write(0x3000, Encoding.UTF8.GetBytes("main\0"));
        t.Write(0x3010, Encoding.UTF8.GetBytes("uart_lock\0"));
        return t;
    }

    /// <summary>
    /// Updates one node in Normal mode and returns its displayed value.
    /// </summary>
    static string Value(ILiveWatchNode node) => node.UpdateState(new LiveWatchUpdateContext(LiveWatchUpdateMode.Normal, true)).Value;

    [Fact]
    public void ShowsKernelObjectsAndHeapOfTheTarget()
    {
        var target = MakeTarget();
        ILiveWatchPlugin plugin = new RTXLiveWatchPlugin();
        using (var source = (ILiveWatchNodeSource2)plugin.CreateNodeSource(target))
        {
            source.IsActive = true;
            var nodes = source.PerformPeriodicUpdatesFromBackgroundThread();

            // The root nodes come in order: the kernel summary, then the thread and mutex lists,
            // then the heap.
            Assert.Equal(new[] { "Kernel", "Threads", "Mutexes", "Heap" }, nodes.Select(n => n.Name).ToArray());
            Assert.Equal("Running, tick = 1234", Value(nodes[0]));
            Assert.Equal("main", Value(nodes[0].GetChildren(LiveWatchChildrenRequestReason.Unspecified).Single(n => n.Name == "Running thread")));

            var thread = nodes[1].GetChildren(LiveWatchChildrenRequestReason.Unspecified).Single();
            Assert.Equal("main", thread.Name);
            Assert.Equal("Running, priority 24", Value(thread));
            Assert.Equal("Joinable", Value(thread.GetChildren(LiveWatchChildrenRequestReason.Unspecified).Single(n => n.Name == "Attributes")));

            Assert.Equal("uart_lock", nodes[2].GetChildren(LiveWatchChildrenRequestReason.Unspecified).Single().Name);
            // There are two used blocks, and the used and total bytes come from the heap head.
            Assert.Equal("2 blocks, 64/256 bytes used", Value(nodes[3]));
        }
    }

    [Fact]
    public void FreedObjectLeavesItsListOnTheNextUpdate()
    {
        var target = MakeTarget();
        using (var source = (ILiveWatchNodeSource2)new RTXLiveWatchPlugin().CreateNodeSource(target))
        {
            source.IsActive = true;
            var first = source.PerformPeriodicUpdatesFromBackgroundThread();
            var threads = first.Single(n => n.Name == "Threads");

            // Clearing bit 0 frees the mutex block; no other byte changes.
            target.Write32(MutexBlock + 4, 0x20);
            var second = source.PerformPeriodicUpdatesFromBackgroundThread();

            // With no mutex left, the Mutexes node is dropped entirely.
            Assert.DoesNotContain(second, n => n.Name == "Mutexes");
            // The thread's block is unchanged, so its list and object stay the same objects.
            Assert.Same(threads, second.Single(n => n.Name == "Threads"));
            // The used count still reads 64 because it comes from the heap head, which this test
            // leaves unchanged.
            Assert.Equal("1 blocks, 64/256 bytes used", Value(second.Single(n => n.Name == "Heap")));
        }
    }

    [Fact]
    public void LiveWatchOfAnRtxProgramLoadsThePluginButAnUnofficialBuildRefusesIt()
    {
        string dir = Path.Combine(Path.GetTempPath(), "lwplugin-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        var log = new StringWriter();
        var listener = new TextWriterTraceListener(log);
        try
        {
            // A global named osRtxInfo is enough for the engine to try the RTX plug-in, as the
            // expected log line shows.
            File.WriteAllText(Path.Combine(dir, "prog.c"), "struct { int state; } osRtxInfo;\nint main(void) { return osRtxInfo.state; }\n");
            Process.Start(new ProcessStartInfo("gcc", "-o prog prog.c") { WorkingDirectory = dir, UseShellExecute = false }).WaitForExit();
            Trace.Listeners.Add(listener);
            // As the IDE starts the live watch of an embedded session.
            using (var engine = new LiveWatchEngine(null, Path.Combine(dir, "prog")))
            {
                var controller = new LiveWatchController();
                controller.Initialize(engine, engine.CreateLiveWatchPlugins());
                Assert.Empty(controller.PluginPages);
            }
            // Flushed so that the writer holds the whole trace before it is searched.
            listener.Flush();
            Assert.Contains("failed to load plugin for com.rtx.livewatch: This is not an official build", log.ToString());
        }
        finally
        {
            Trace.Listeners.Remove(listener);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void PluginPageShowsTheKernelThreadsAndMutexesOfTheTarget()
    {
        var target = MakeTarget();
        // A second thread, in the block that was free.
        target.Write32(0x2044, 0x20 | 1);
        target.Write(0x2048, 0xF1, 1, 0, 0);
        target.Write32(0x204C, 0x3020);
        target.Write(0x2050, 8);
        target.Write(0x3020, Encoding.UTF8.GetBytes("blink\0"));

        var controller = new LiveWatchController();
        // The plug-in object that the loader makes in an official build.
        controller.Initialize(target, new ILiveWatchPlugin[] { new RTXLiveWatchPlugin() });
        var page = controller.PluginPages.Single();
        controller.ActivePage = page;
        controller.Refresh();

        var rows = page.Tree.RootItems.Cast<LiveWatchNodeAdapter>().ToArray();
        Assert.Equal(new[] { "Kernel", "Threads", "Mutexes", "Heap" }, rows.Select(r => r.Text).ToArray());
        Assert.Equal("Running, tick = 1234", rows[0].Value);
        // Expanding the list rows and refreshing again fills in their children.
        rows[1].IsExpanded = rows[2].IsExpanded = true;
        controller.Refresh();
        Func<GridItem, string> show = r => r.Text + " = " + ((LiveWatchNodeAdapter)r).Value;
        Assert.Equal(new[] { "main = Running, priority 24", "blink = Ready, priority 8" }, rows[1].Children.Select(show).ToArray());
        Assert.Equal(new[] { "uart_lock = 1" }, rows[2].Children.Select(show).ToArray());
    }

    [Fact]
    public void ProgramWithoutTheKernelShowsOnlyTheKernelNode()
    {
        // An empty target has no osRtxInfo variable, so only the kernel node comes back, reporting
        // the failed lookup.
        var target = new Target();
        using (var source = new RTXLiveWatchPlugin().CreateNodeSource(target))
        {
            var nodes = source.PerformPeriodicUpdatesFromBackgroundThread();
            Assert.Equal("osRtxInfo not found", Value(nodes.Single()));
        }
    }
}
