/// <summary>
/// The owner of a group of source nodes; its path keeps the folder IDs of its groups apart from
/// those of other owners.
/// </summary>
public interface IItemProvider
{
	string FolderPath { get; }
}
