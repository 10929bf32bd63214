/// <summary>
/// How much of a symbol's name is shown.
/// </summary>
public enum NameFormat
{
	/// <summary>
	/// The name as declared, without its scope.
	/// </summary>
	Short,
	/// <summary>
	/// The name with the scopes that contain it.
	/// </summary>
	Qualified,
}
