/// <summary>
/// What a note attached to a build message says about its location: the function or scope the
/// message is in, a template instantiation step that led to it, or where a symbol was first
/// defined.
/// </summary>
public enum NoteKind
{
	Context,
	RequiredFrom,
	Definition,
}
