using System;
using System.IO;

/// <summary>
/// Copies the contents of one stream into another in blocks, telling a callback how far it got.
/// </summary>
public class StreamCopier
{
	public delegate void CopyProgressCallback(long done, long total);

	const int BlockSize = 65536;
	readonly CopyProgressCallback _Progress;

	public StreamCopier(CopyProgressCallback progress)
	{
		_Progress = progress;
	}

	/// <summary>
	/// Copies at most maxBytes bytes (all of the source for -1) and returns the number copied, which
	/// is smaller only when the source ended first.
	/// </summary>
	public long Copy(Stream source, Stream destination, long maxBytes)
	{
		return CopyStream(source, destination, _Progress, maxBytes);
	}

	public static long CopyStream(Stream source, Stream destination, CopyProgressCallback progress, long maxBytes)
	{
		long total = maxBytes;
		if (total < 0)
		{
			try
			{
				total = source.CanSeek ? source.Length - source.Position : -1;
			}
			catch (NotSupportedException)
			{
				total = -1;
			}
		}

		byte[] buffer = new byte[BlockSize];
		long done = 0;
		while (maxBytes < 0 || done < maxBytes)
		{
			int count = buffer.Length;
			if (maxBytes >= 0 && maxBytes - done < count)
				count = (int)(maxBytes - done);
			int read = source.Read(buffer, 0, count);
			if (read <= 0)
				break;
			destination.Write(buffer, 0, read);
			done += read;
			progress?.Invoke(done, total);
		}
		return done;
	}
}
