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
    }
}
