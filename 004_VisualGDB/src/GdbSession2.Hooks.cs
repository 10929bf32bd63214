public partial class GdbSession2 : GdbSession
{
    public static string ReturnedValueLabel = "(return value)";
    public static string AnonymousStructLabel = "<anonymous>";

    /// <summary>
    /// Set for targets that report a hit of a breakpoint set by the user as a signal (their
    /// breakpoints are trap instructions in the program): a signal stop at a breakpoint address
    /// then counts as a breakpoint hit.
    /// </summary>
    public bool UseUserDefinedBreakpointsOnly;

    /// <summary>
    /// Decides for each shared library that GDB loads whether its symbols are loaded; null loads
    /// none of them explicitly.
    /// </summary>
    public ISymbolLoadFilter SymbolLoadFilter;

    /// <summary>
    /// Reads target memory faster than GDB does (through a probe connection); null reads through
    /// GDB.
    /// </summary>
    public MemoryReader Connection;

    public interface ISymbolLoadFilter
    {
        bool ShouldLoadSymbols(string libraryPath);
    }

    public abstract class MemoryReader
    {
        /// <summary>
        /// Returns null to let the session read the memory through GDB.
        /// </summary>
        public abstract byte[] a(GdbSession2 session, ulong address, int size);
    }

    /// <summary>
    /// Maps a local source path to the one the target's debug information uses; null when no
    /// mapping applies.
    /// </summary>
    public virtual string TranslatePath(string path)
    {
        return null;
    }
}
