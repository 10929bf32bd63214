/// <summary>
/// An embedded resource that a target references (one entry of its REFERENCED_RESOURCES cache list):
/// the file it is built from, the resource target and the header and section the cache names for it.
/// </summary>
public class ResourceEntry : IIdentifiable
{
	/// <summary>
	/// The SECTION cache entry of the resource.
	/// </summary>
	public string Section;

	/// <summary>
	/// The resource's SOURCE_FILE, relative to the referencing target's directory.
	/// </summary>
	public ComponentEntry File;

	/// <summary>
	/// The target that references the resource.
	/// </summary>
	public ProjectModel2.ProjectTarget Target;

	/// <summary>
	/// The resource's name in the REFERENCED_RESOURCES list.
	/// </summary>
	public string Name;

	/// <summary>
	/// The resource's own target (found by its name); null when the model has none.
	/// </summary>
	public ProjectModel2.ProjectTarget LinkedTarget;

	/// <summary>
	/// The RESOURCE_HEADER cache entry of the resource.
	/// </summary>
	public string Header;

	public string UniqueID => File?.FullPath;
}
