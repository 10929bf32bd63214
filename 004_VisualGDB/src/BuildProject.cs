/// <summary>
/// A SPIFFS image of an ESP-IDF CMake project (spiffs_create_partition_image): the target that
/// builds it (whose properties hold its source directory and options), the target that programs
/// it, and the node of its source directory. It owns the files of that node, which the project
/// shows read-only.
/// </summary>
internal class BuildProject : IItemOwner
{
	public ProjectModel2.ProjectTarget Settings;
	public ProjectModel2.ProjectTarget ProgramTarget;
	public SourceNodeBase<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>.ContainerNode Node;
}
