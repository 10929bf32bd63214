/// <summary>
/// Which content of a parsed unit the engine hands out (DependencyReader.GetData).
/// </summary>
public enum ContentKind2
{
	/// <summary>
	/// The text of the main file as the engine parsed it.
	/// </summary>
	Source,
}
