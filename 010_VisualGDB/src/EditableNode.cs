/// <summary>
/// A project-tree node that the user may rename or delete from the IDE's project hierarchy.
/// </summary>
public interface EditableNode
{
	bool CanRename();

	/// <summary>
	/// The text put into the edit box when renaming starts, or null to use the caption.
	/// </summary>
	string GetEditLabel();

	void Rename(string newName);

	/// <summary>
	/// Called after the node's document was saved under another path.
	/// </summary>
	void OnSavedAs(string newPath);

	DeleteFlags GetSupportedDeleteFlags();

	void Delete(bool deleteFromStorage);
}
