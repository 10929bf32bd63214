namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// Reads the memory of the running target.
    /// </summary>
    public interface ILiveMemoryManager
    {
        LiveVariableValue ReadMemory(ulong address, int size);
    }
}
