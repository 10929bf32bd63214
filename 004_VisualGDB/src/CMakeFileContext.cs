/// <summary>
/// The CMake files of a project that its edit manager has opened for editing, one CMakeDocument
/// each, read again when their text changed.
/// </summary>
public class CMakeFileContext : EditableFileCache<CMakeDocument, CMakeStatement, BuildRequest>
{
	public CMakeFileContext(IProjectContext project)
		: base(project, (documents, location) => new CMakeDocument(documents, location))
	{
	}
}
