/// <summary>
/// Where a set of rule definitions (property or statement rules) was read from, named in the log
/// when the rules are used.
/// </summary>
public struct InputSource
{
	public string Name;

	/// <summary>
	/// Rules handed in as text rather than read from a file.
	/// </summary>
	public static InputSource d(string text)
	{
		return new InputSource { Name = "<text>" };
	}

	public override string ToString() => Name;
}
