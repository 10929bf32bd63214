/// <summary>
/// Handed to <see cref="QueuedUploadedFile.CopyTo"/> when an upload is tried again; files that are
/// copied in one piece (from memory or from disk) start over and need nothing from it.
/// </summary>
public class UploadRetryContext
{
}
