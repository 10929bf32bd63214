/// <summary>
/// What a project visitor is handed beside the project and its configuration while the edited
/// settings are migrated.
/// </summary>
internal interface IContextInfo
{
}
