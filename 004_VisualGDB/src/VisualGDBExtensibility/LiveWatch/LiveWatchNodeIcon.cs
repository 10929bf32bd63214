namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// The icon that the live watch window shows beside a node.
    /// </summary>
    public enum LiveWatchNodeIcon
    {
        None,
        Kernel,
        Thread,
        Timer,
        EventFlag,
        Mutex,
        Semaphore,
        MemoryPool,
        Queue,
        Heap,
        Block,
        /// <summary>
        /// The icons of the live watch window's own panes (all globals, the chosen variables, any other).
        /// </summary>
        Globals,
        Variables,
        Default,
    }
}
