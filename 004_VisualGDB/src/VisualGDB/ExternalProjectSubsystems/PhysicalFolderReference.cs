namespace VisualGDB.ExternalProjectSubsystems
{
    /// <summary>
    /// A folder pinned to a target of the project tree (a resource folder): it is shown under the
    /// target whose name it holds, by its path relative to the project directory.
    /// </summary>
    public class PhysicalFolderReference
    {
        public string TargetName;
        public string RelativePath;
    }
}
