using System.Collections.Generic;
using System.Linq;
using VisualGDBExtensibility.LiveWatch;

namespace RTXThreadPlugin.LiveWatch
{
    /// <summary>
    /// The kernel's common memory pool. A scan walks its block list: a pool header (size and used
    /// bytes) is followed by blocks that each start with the address of the next block and an info
    /// word whose low bits mark the block as used; the last block has no next block.
    /// </summary>
    class RootHeapNode : ILiveWatchNode
    {
        const int MaxBlocks = 65536;

        readonly NodeSource _Source;
        readonly HeapParameters _Params;
        Dictionary<ulong, ObservedHeapBlock> _Blocks = new Dictionary<ulong, ObservedHeapBlock>();
        ObservedHeapBlock[] _LastScan = new ObservedHeapBlock[0];
        ulong _PoolSize, _PoolUsed;

        public RootHeapNode(NodeSource source, HeapParameters heapParams)
        {
            _Source = source;
            _Params = heapParams;
        }

        /// <summary>
        /// An unreadable pointer reads as null.
        /// </summary>
        ulong ReadPointer(ulong address, int size)
        {
            var value = _Source.Engine.Memory.ReadMemory(address, size);
            return value.Value == null ? 0 : value.ToUlong();
        }

        /// <summary>
        /// Returns the allocated blocks in pool order. A block found at the same address and size
        /// as in the last scan is the same object; blocks no longer found are marked removed.
        /// </summary>
        public ObservedHeapBlock[] RescanHeap()
        {
            var result = new List<ObservedHeapBlock>();
            var headType = (IPinnedVariableStructType)_Params.HeadType;
            var blockType = (IPinnedVariableStructType)_Params.BlockType;
            var nextMember = blockType.LookupMember("next");
            var infoMember = blockType.LookupMember("info") ?? blockType.LookupMember("len");
            int headSize = HeapParameters.GetStructSize(headType);
            int blockHeaderSize = HeapParameters.GetStructSize(blockType);

            ulong pool = ReadPointer(_Params.CommonPool.Address, _Params.CommonPool.Size);
            if (pool != 0 && nextMember != null && infoMember != null && headSize > 0)
            {
                var head = _Source.Engine.Memory.ReadMemory(pool, headSize);
                var sizeMember = headType.LookupMember("size");
                var usedMember = headType.LookupMember("used");
                if (head.Value != null)
                {
                    _PoolSize = sizeMember == null ? 0 : head.ToUlong((int)sizeMember.Offset, sizeMember.Size);
                    _PoolUsed = usedMember == null ? 0 : head.ToUlong((int)usedMember.Offset, usedMember.Size);
                }

                ulong addr = pool + (ulong)headSize;
                for (int i = 0; i < MaxBlocks; i++)
                {
                    var hdr = _Source.Engine.Memory.ReadMemory(addr, blockHeaderSize);
                    if (hdr.Value == null)
                        break;
                    ulong next = hdr.ToUlong((int)nextMember.Offset, nextMember.Size);
                    ulong info = hdr.ToUlong((int)infoMember.Offset, infoMember.Size);
                    // The last block has no successor; a link that does not move forward means
                    // the list is being changed or is corrupt.
                    if (next == 0 || next <= addr)
                        break;

                    if ((info & 3) != 0)
                    {
                        ulong payload = addr + (ulong)blockHeaderSize;
                        ulong size = next - payload;
                        ObservedHeapBlock block;
                        if (!_Blocks.TryGetValue(payload, out block) || block.Size != size)
                            block = new ObservedHeapBlock(_Source, payload, size);
                        block.RefreshHeader();
                        result.Add(block);
                    }
                    addr = next;
                }
            }

            var newBlocks = result.ToDictionary(b => b.Address);
            foreach (var old in _Blocks.Values)
                if (!newBlocks.TryGetValue(old.Address, out var b) || b != old)
                    old.IsRemoved = true;
            _Blocks = newBlocks;
            _LastScan = result.ToArray();
            return _LastScan;
        }

        public string UniqueID => "heap";
        public string Name => "Heap";
        public string RawType => "mem_head_t";
        public LiveWatchNodeIcon Icon => LiveWatchNodeIcon.Heap;

        public ILiveWatchNode[] GetChildren(LiveWatchChildrenRequestReason reason) => _LastScan;

        public LiveWatchNodeState UpdateState(LiveWatchUpdateContext context)
        {
            return new LiveWatchNodeState { Value = string.Format("{0} blocks, {1}/{2} bytes used", _LastScan.Length, _PoolUsed, _PoolSize) };
        }

        public void Dispose()
        {
        }
    }
}
