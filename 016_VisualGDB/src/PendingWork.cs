using System.Collections.Generic;

/// <summary>
/// Notes of work left to do in a code path (CppLanguageServiceObject's custom-style formatting):
/// each note goes to the program's diagnostic log the first time the path runs.
/// </summary>
internal static class PendingWork
{
	static readonly HashSet<string> _Noted = new HashSet<string>();

	public static void Note(string text)
	{
		lock (_Noted)
			if (!_Noted.Add(text))
				return;
		Diagnostics2.Log.Info("Pending work: " + text);
	}
}
