/// <summary>
/// Where a source file extension reports back on a document change it was handed.
/// </summary>
public interface CompletionCallback
{
}
