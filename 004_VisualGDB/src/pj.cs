/// <summary>
/// A handle to a type of the debug information, as a pinned variable keeps it to look at it again
/// as the kind it expects.
/// </summary>
public class pj
{
	public readonly o61 Type;

	public pj(o61 type)
	{
		Type = type;
	}

	/// <summary>
	/// The type as the given kind; null when it is another kind.
	/// </summary>
	public T e<T>() where T : o61 => Type as T;
}
