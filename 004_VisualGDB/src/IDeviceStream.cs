/*
 * Versioned text buffer that also takes raw byte writes and opens paths.
 */
using System;

public interface IDeviceStream : Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer, ILineProvider, IDisposable, IChangeNotifier3
{
	int Version { get; }
	void Write(byte[] data);
	FlagProcessResult Open(string path);
}
