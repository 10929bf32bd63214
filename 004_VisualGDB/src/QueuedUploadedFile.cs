using System.IO;
using VisualGDBExtensibility;

/// <summary>
/// A file waiting to be uploaded: where it goes on the target, where it comes from here, and how
/// its bytes are copied into the destination stream.
/// </summary>
public abstract class QueuedUploadedFile
{
	public readonly string RemotePath;
	public readonly string LocalPath;

	protected QueuedUploadedFile(string remotePath, string localPath)
	{
		RemotePath = remotePath;
		LocalPath = localPath;
	}

	public abstract long Length { get; }

	/// <summary>
	/// Copies the first expectedLength bytes of the file into destination.
	/// </summary>
	public abstract void CopyTo(Stream destination, byte[] copyBuffer, long expectedLength, UploadRetryContext retry, SimpleProgressHandler progressHandler = null);

	public virtual string DisplayName => LocalPath;

	public override string ToString() => DisplayName + " => " + RemotePath;
}
