using System;

/// <summary>
/// Decodes a compressed archive entry front to back; Read returns fewer bytes than asked only at
/// the end of the data.
/// </summary>
public interface IDecompressor : IDisposable
{
	int Read(byte[] buffer, int offset, int count);
}
