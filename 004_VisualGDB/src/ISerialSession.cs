using System;
using System.IO;

/// <summary>
/// One connection of a device terminal (a serial port or a TCP socket): Open connects, GetStream
/// gives the bytes both ways, Close and Dispose release it. StatusMessage is shown while it
/// connects; GetDisplayName names the other end (with the port speed where it has one).
/// </summary>
public interface ISerialSession : IDisposable
{
	string StatusMessage { get; }

	void Open();

	void Close();

	Stream GetStream();

	string GetDisplayName(bool bandwidth);
}
