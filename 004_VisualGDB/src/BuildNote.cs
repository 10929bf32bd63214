/// <summary>
/// A location that belongs to a build message without being its own: an enclosing function, a
/// template instantiation step, a CMake call-stack entry or a first definition.
/// </summary>
public struct BuildNote
{
	public LogSource Location;
	/// <summary>
	/// The kind of scope, e.g. "function" or "member function".
	/// </summary>
	public string Context;
	/// <summary>
	/// The name the note is about, e.g. the function or the CMake command.
	/// </summary>
	public string Name;
	public NoteKind Kind;

	public override string ToString()
	{
		string text;
		switch (Kind)
		{
			case NoteKind.RequiredFrom: text = "required from " + Name; break;
			case NoteKind.Definition: text = "defined " + Name; break;
			default: text = Context != null ? ("In " + Context + " '" + Name + "'") : Name; break;
		}
		return Location.bValid ? (Location + ": " + text) : text;
	}
}
