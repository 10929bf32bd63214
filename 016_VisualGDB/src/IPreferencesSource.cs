/// <summary>
/// Preferences of one kind (the smart terminal's, the AI change review's) as their source hands
/// them out.
/// </summary>
public interface IPreferencesSource<T>
{
	/// <summary>
	/// The values in effect now.
	/// </summary>
	T CurrentPreferences { get; }
}
