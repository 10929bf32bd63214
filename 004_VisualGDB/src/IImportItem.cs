/// <summary>
/// An entry of an archive that is not written while the archive is read but resolved after all
/// files are in place: a hard or symbolic link, named by its path in the archive.
/// </summary>
public interface IImportItem
{
	string Name { get; }
	string LinkTarget { get; }
	bool IsHardLink { get; }
}
