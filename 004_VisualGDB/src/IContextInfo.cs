/// <summary>
/// What a project visitor is handed beside the project and its configuration while the edited
/// settings are migrated.
/// </summary>
internal interface IContextInfo
{
	/// <summary>
	/// Set by the visitor when the configuration's include directories have to be detected again
	/// (its toolchain or flags changed).
	/// </summary>
	bool IncludeSettingsChanged { get; set; }
}
