/// <summary>
/// The caller's side of a go-to that may take a while: the search reports its progress (0 to 1)
/// and stops when the caller cancels.
/// </summary>
public interface GoToResult
{
    bool IsCancelled { get; }

    void ReportProgress(double done);
}
