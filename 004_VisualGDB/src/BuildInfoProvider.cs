using VisualGDB.Backend.Subsystems;

/// <summary>
/// A build subsystem plug-in (IPathResolver2) that fills the basic options of what the debugger is
/// told about a project of its kind (the built file, its configuration), before the debug
/// subsystem and the referenced projects add theirs.
/// </summary>
internal interface BuildInfoProvider
{
	void PopulateBasicOptionsForIDEinfo(ProjectInfoContext context, IDELevelProjectInfoForDebugging info);
}
