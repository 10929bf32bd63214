/// <summary>
/// A per-project state object that a project-load check keeps in its context
/// (IDataSourceContext.Create).
/// </summary>
internal abstract class DataSourceItem
{
}
