using System;

/// <summary>
/// Takes the GDB session's log records: the raw command or reply and the text shown for it (either
/// may be null), whether it belongs to a utility command and when it came.
/// </summary>
public interface IConsoleSink
{
	void AddEntry(GdbStreamKind status, GdbEventTarget tag, string gdbCommand, string text, bool isUtility, DateTime timestamp);
}
