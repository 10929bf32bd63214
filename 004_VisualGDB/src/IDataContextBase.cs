/// <summary>
/// What a project-load check and a repair both see of the project they work on.
/// </summary>
internal interface IDataContextBase
{
}
