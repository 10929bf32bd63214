/// <summary>
/// Preferences of one kind that the user changes: BeginEditing hands out the object to change,
/// and SaveIfModified stores it if an edit was begun since the last save.
/// </summary>
public interface PreferencesBase<T> : IPreferencesSource<T>
{
	T BeginEditing();

	void SaveIfModified();
}
