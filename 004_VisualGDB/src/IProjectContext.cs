/// <summary>
/// What the editable file caches ask of a project: the browse settings of a path it names, and
/// the document service its files are read and edited through.
/// </summary>
public interface IProjectContext
{
	BrowseSettings GetBrowseSettings(string path);

	IQueryBuilder QueryBuilder { get; }
}
