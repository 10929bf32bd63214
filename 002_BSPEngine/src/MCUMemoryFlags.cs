/*
 * Bit flags for memory regions; None means no flags set, and values combine.
 */
using System;

namespace BSPEngine
{
    [Flags]
    public enum MCUMemoryFlags
    {
        None,
        HideInMemoryExplorer    = (1 << 0),
        IsDefaultFLASH          = (1 << 1),
        NoSoftwareBreakpoints   = (1 << 2)
    }
}
