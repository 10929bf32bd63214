/// <summary>
/// A statement that belongs to an indexed file or list.
/// </summary>
public interface ComponentReference
{
	IItemIndex Owner { get; }

	/// <summary>
	/// The code-model component that the statement was already taken as; the rules that read
	/// whole files pass over such statements.
	/// </summary>
	CodeModel2.ComponentSource MappedTo { get; }
}
