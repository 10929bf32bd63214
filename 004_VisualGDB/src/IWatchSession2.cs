public interface IWatchSession2 : IItemGrid
{
    void Register(NodeChangedEventArgs args);
    /// <summary>
    /// Begin returns an IDisposable, so the caller ends the scope by disposing it; suspend defaults
    /// to false.
    /// </summary>
    System.IDisposable Begin(bool suspend = false);
    StateSnapshot GetEntry(int index);
    string EntryName { get; }
}
