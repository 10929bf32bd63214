using System;

/// <summary>
/// What the IDE package shares through AppHost.
/// </summary>
public static partial class AppHost
{
	/// <summary>
	/// Raised with the path of a test set (.vgdbtests) that an editor has saved, so that other
	/// editors of the same file reload it.
	/// </summary>
	public static event Action<string> TestSetSaved;

	public static void NotifyTestSetSaved(string path)
	{
		TestSetSaved?.Invoke(path);
	}
}
