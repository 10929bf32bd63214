using BSPEngine;
using BSPEngine.Eclipse;
using System;

namespace BSPEngine.Eclipse
{
    /// <summary>
    /// Specifies how path translation should occur.
    /// </summary>
    [Flags]
    public enum PathTranslationFlags
    {
        /// <summary>
        /// Bit flags controlling how a path is translated; they combine freely.
        /// </summary>
        None,
        AddExtraComponentToBaseDir      = (1 << 0),
        ReturnEvenIfMissing             = (1 << 1),
        CleanupMacroDefinitions         = (1 << 2),
    }
}
