using VisualGDBExtensibility.LiveWatch;

namespace RTXThreadPlugin.LiveWatch
{
    /// <summary>
    /// Where the kernel's common memory pool is and how its blocks and the objects in them are laid
    /// out. The offsets describe the header that every kernel object starts with.
    /// </summary>
    class HeapParameters
    {
        public IPinnedVariable CommonPool;
        public IPinnedVariableType HeadType;
        public IPinnedVariableType BlockType;

        public int ObjectHeaderSize;
        public int ObjectNameOffset;
        public int ObjectNameSize;
        public int ObjectStateOffset;
        public int ObjectFlagsOffset;
        public int ObjectAttrOffset;

        /// <summary>
        /// The heap can be walked only if the pool pointer, both pool structs and the object
        /// header resolved.
        /// </summary>
        public bool IsValid => CommonPool != null && HeadType is IPinnedVariableStructType && BlockType is IPinnedVariableStructType && ObjectHeaderSize > 0;

        /// <summary>
        /// The size of a struct type: the end of its last member.
        /// </summary>
        public static int GetStructSize(IPinnedVariableType type)
        {
            int size = 0;
            var members = (type as IPinnedVariableStructType)?.AllMembers;
            if (members != null)
                foreach (var m in members)
                    if (m.Offset + m.Size > size)
                        size = (int)m.Offset + m.Size;
            return size;
        }
    }
}
