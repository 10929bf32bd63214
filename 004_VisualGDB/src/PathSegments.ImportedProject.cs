using VisualGDB.Backend.Subsystems.Project;

internal partial class PathSegments
{
	/// <summary>
	/// The other tool's project that this embedded project was imported from (its profile's
	/// ImportedProject); null for a project that was not imported or is not an embedded one
	/// (MSBuildSubsystem.HasBuildHost).
	/// </summary>
	public ImportedProjectProfile OriginalImportedProject => GetSubsystem<BspContext>(false)?.Profile?.ImportedProject;
}
