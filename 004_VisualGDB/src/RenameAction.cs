/// <summary>
/// Step of renaming a tree node in place.
/// </summary>
public enum RenameAction
{
	StartRenaming,
	CancelRenaming,
	ApplyRenaming,
}
