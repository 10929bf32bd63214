// Stand-in at the boundary of the embedded profiler (its engine and its sessions' disassembly
// views are in no part): the line of the active source document is published here, where a
// profiling session's disassembly view would follow it.
using System;

/// <summary>
/// The line of the active C/C++ document as the editor reports it (CppEditorAdapter.OnCaretLineChanged):
/// a profiling session's disassembly view listens to show the instructions of that line.
/// </summary>
public static class ProfilerDisassembly
{
	/// <summary>
	/// Raised with the file and the 0-based line of the caret.
	/// </summary>
	public static event Action<string, int> ActiveDocumentLineChanged;

	public static void OnActiveDocumentLineChanged(string path, int line)
	{
		ActiveDocumentLineChanged?.Invoke(path, line);
	}
}
