/// <summary>
/// What an open source document redoes when the code sense tells it that its data changed:
/// everything (Full: the engine's data for the file changed), a new parse (Reparse: the header
/// search found new directories), or only its display (RefreshKind: the colouring settings changed).
/// </summary>
public enum UpdateKinds
{
	Full,
	Reparse,
	RefreshKind,
}
