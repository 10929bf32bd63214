/// <summary>
/// The IDE's store of the user's preferences by their type (AppHost.GetDiagnostics): b hands out
/// the preferences of one kind (the AI change review's, the editing assistant's), which the user
/// changes and saves through them.
/// </summary>
public interface IDiagnostics
{
	PreferencesBase<T> b<T>() where T : class, new();
}
