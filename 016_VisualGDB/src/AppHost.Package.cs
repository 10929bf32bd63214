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

	static PreferenceStore _Preferences;

	/// <summary>
	/// The user's preferences in the IDE, one store for the process, kept in the data folder.
	/// </summary>
	static PreferenceStore Preferences
	{
		get
		{
			lock (typeof(PreferenceStore))
				return _Preferences ?? (_Preferences = new PreferenceStore(System.IO.Path.Combine(DataDirectory, "Preferences")));
		}
	}

	public static IDiagnostics GetDiagnostics() => Preferences;

	/// <summary>
	/// The registry of the user's preferences that the package hands to the portable tool windows.
	/// </summary>
	public static IServiceRegistry GetServiceRegistry() => Preferences;
}
