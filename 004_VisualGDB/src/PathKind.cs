/// <summary>
/// How the root directory of a FolderInfo was given. Entries resolve the same way for each kind;
/// the kind travels with the folder for the code that reads it back.
/// </summary>
public enum PathKind
{
	Default,
	Absolute,
	Relative,
	Directory,
	Imported,
	Auto = Default,
	a = Absolute,
	c = Directory,
	d = Directory,
}
