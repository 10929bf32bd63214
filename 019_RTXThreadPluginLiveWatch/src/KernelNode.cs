/*
 * Shows the RTX kernel as one live-watch node. Its value is the kernel state and tick count, and
 * its three child rows are state, tick and running thread. Each number is found by a dotted path
 * under the osRtxInfo variable and read fresh from target memory on every call. A failed lookup or
 * read gives null, which is shown as "?". The running thread is named from its object header
 * through the source's name cache, or shown as its address.
 */
using System.Collections.Generic;
using VisualGDBExtensibility.LiveWatch;

namespace RTXThreadPlugin.LiveWatch
{
    /// <summary>
    /// The kernel's state, tick count and running thread, read from osRtxInfo.
    /// </summary>
    class KernelNode : ILiveWatchNode
    {
        /// <summary>
        /// Indexed by the raw kernel.state value, so 0 shows "Inactive" and 4 shows "Suspended";
        /// ReadState shows any value of 5 or more as "Error".
        /// </summary>
        static readonly string[] KernelStates = { "Inactive", "Ready", "Running", "Locked", "Suspended" };

        readonly NodeSource _Source;
        readonly IPinnedVariable _Info;

        public KernelNode(NodeSource source, IPinnedVariable osRtxInfo)
        {
            _Source = source;
            _Info = osRtxInfo;
        }

        /// <summary>
        /// Null when osRtxInfo or the member at the path is missing, or when its memory can't be
        /// read.
        /// </summary>
        ulong? ReadNumber(string path)
        {
            var v = _Info?.LookupChildRecursively(path);
            if (v == null)
                return null;
            var value = _Source.Engine.Memory.ReadMemory(v.Address, v.Size);
            return value.Value == null ? null : value.ToUlong();
        }

        string ReadState()
        {
            var state = ReadNumber("kernel.state");
            if (state == null)
                return null;
            return state < (ulong)KernelStates.Length ? KernelStates[state.Value] : "Error";
        }

        string ReadRunningThread()
        {
            var curr = ReadNumber("thread.run.curr");
            if (curr == null)
                return null;
            // A zero thread pointer means no thread is running.
            if (curr == 0)
                return "(none)";
            // The header is read at the thread pointer only when HeapParams gives a positive
            // header size; otherwise null is passed to the cache.
            int headerSize = _Source.HeapParams?.ObjectHeaderSize ?? 0;
            byte[] header = headerSize > 0 ? _Source.Engine.Memory.ReadMemory(curr.Value, headerSize).Value : null;
            // Fallback example: pointer 0x2000F00 prints as "0x02000f00", padded to eight hex
            // digits.
            return _Source.ReadObjectNameViaCache(header) ?? string.Format("0x{0:x8}", curr.Value);
        }

        public string UniqueID => "kernel";
        public string Name => "Kernel";
        public string RawType => "osRtxInfo_t";
        public LiveWatchNodeIcon Icon => LiveWatchNodeIcon.Kernel;

        public ILiveWatchNode[] GetChildren(LiveWatchChildrenRequestReason reason)
        {
            if (_Info == null)
                return null;
            var rows = new List<ILiveWatchNode>
            {
                new ObjectListNode.ValueNode("kernel/state", "State", ReadState() ?? "?"),
                new ObjectListNode.ValueNode("kernel/tick", "Tick", ReadNumber("kernel.tick")?.ToString() ?? "?"),
                new ObjectListNode.ValueNode("kernel/thread", "Running thread", ReadRunningThread() ?? "?"),
            };
            return rows.ToArray();
        }

        public LiveWatchNodeState UpdateState(LiveWatchUpdateContext context)
        {
            if (_Info == null)
                return new LiveWatchNodeState { Value = "osRtxInfo not found" };
            return new LiveWatchNodeState { Value = string.Format("{0}, tick = {1}", ReadState() ?? "?", ReadNumber("kernel.tick")?.ToString() ?? "?") };
        }

        public void Dispose()
        {
        }
    }
}
