/// <summary>
/// A handle to a type of the debug information, as a pinned variable keeps it to look at it again
/// as the kind it expects.
/// </summary>
public class DwarfTypeHandle
{
	public readonly DwarfType Type;

	public DwarfTypeHandle(DwarfType type)
	{
		Type = type;
	}

	/// <summary>
	/// The type as the given kind; null when it is another kind.
	/// </summary>
	public T As<T>() where T : DwarfType => Type as T;
}
