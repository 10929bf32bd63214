using System;

public interface IDeviceStream : ITextBuffer, ILineProvider, IDisposable, IChangeNotifier3
{
	/// <summary>
	/// Version lets readers detect that the stream content has changed since their last read.
	/// </summary>
	int Version { get; }
	void Write(byte[] data);
	StreamHandle Open(string path);
}
