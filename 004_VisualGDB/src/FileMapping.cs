/*
 * Streams a local file to an upload target: Length reads the file's size from disk, and CopyTo
 * copies exactly the expected number of bytes through a buffer.
 */
using System;
using System.IO;
using VisualGDBExtensibility;

/// <summary>
/// A file on this computer and the path it takes on the target.
/// </summary>
public class FileMapping : QueuedUploadedFile
{
	public FileMapping(string remotePath, string localPath) : base(remotePath, localPath)
	{
	}

	public override long Length => new FileInfo(LocalPath).Length;

	public override void CopyTo(Stream destination, byte[] copyBuffer, long expectedLength, UploadRetryContext retry, SimpleProgressHandler progressHandler = null)
	{
		// A missing or empty buffer is replaced by a 64 KiB one, since a zero-length read would
		// never advance.
		if (copyBuffer == null || copyBuffer.Length == 0)
			copyBuffer = new byte[65536];

		using (var source = File.OpenRead(LocalPath))
		{
			long done = 0;
			while (done < expectedLength)
			{
				// Each read is capped at the bytes still expected, so a file that grew after
				// Length was read is cut at expectedLength.
				int count = source.Read(copyBuffer, 0, (int)Math.Min(copyBuffer.Length, expectedLength - done));
				if (count <= 0)
					throw new IOException(LocalPath + " is shorter than expected");
				destination.Write(copyBuffer, 0, count);
				done += count;
				progressHandler?.Invoke(done, expectedLength);
			}
		}
	}
}
