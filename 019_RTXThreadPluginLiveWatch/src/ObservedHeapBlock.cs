using VisualGDBExtensibility.LiveWatch;

namespace RTXThreadPlugin.LiveWatch
{
    /// <summary>
    /// An allocated block of the kernel's memory pool. The first bytes of the block (the kernel
    /// object header) are read again on each heap scan unless the block is suspended.
    /// </summary>
    class ObservedHeapBlock : ILiveWatchNode
    {
        readonly NodeSource _Source;
        public readonly ulong Address;
        public readonly ulong Size;

        public byte[] LastKnownHeaderValue { get; private set; }
        public bool IsSuspended { get; set; }
        /// <summary>
        /// Set when a later scan no longer finds the block.
        /// </summary>
        public bool IsRemoved { get; set; }

        public ObservedHeapBlock(NodeSource source, ulong address, ulong size)
        {
            _Source = source;
            Address = address;
            Size = size;
        }

        public void RefreshHeader()
        {
            if (IsSuspended)
                return;
            int headerSize = (int)System.Math.Min((ulong)_Source.HeapParams.ObjectHeaderSize, Size);
            if (headerSize > 0)
                LastKnownHeaderValue = _Source.Engine.Memory.ReadMemory(Address, headerSize).Value;
        }

        public string UniqueID => "heap:" + Address.ToString("x");
        public string Name => _Source.ReadObjectNameViaCache(LastKnownHeaderValue) ?? string.Format("[0x{0:x8}]", Address);
        public string RawType => "heap block";
        public LiveWatchNodeIcon Icon => LiveWatchNodeIcon.Block;

        public ILiveWatchNode[] GetChildren(LiveWatchChildrenRequestReason reason) => null;

        public LiveWatchNodeState UpdateState(LiveWatchUpdateContext context)
        {
            return new LiveWatchNodeState { Value = string.Format("{0} bytes at 0x{1:x8}", Size, Address) };
        }

        public void Dispose()
        {
        }
    }
}
