namespace VisualGDBExtensibility
{
    /// <summary>
    /// A program or library loaded into the debugged process.
    /// </summary>
    public interface IDebugModule
    {
        string ShortName { get; }
        ulong StartAddress { get; }
        /// <summary>
        /// Kept for the debug engine (its wrapper of the module).
        /// </summary>
        object Tag { get; set; }
    }
}
