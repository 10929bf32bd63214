/// <summary>
/// What a preferences source (IPreferencesSource) reports when its preferences change.
/// </summary>
public class PreferencesChangedArgs<T>
{
}
