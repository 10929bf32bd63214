/// <summary>
/// Maps the threads GDB reports to the threads shown to the user (for example RTOS threads).
/// </summary>
public interface IThreadMapper
{
    int Map(int rawThreadId);
    bool Refresh();
    void SelectThread(int threadId);
    void SendThreadEvents();
    /// <summary>
    /// The threads to show, in place of the ones GDB lists.
    /// </summary>
    int[] ThreadIds { get; }
    string GetThreadName(int threadId);
}
