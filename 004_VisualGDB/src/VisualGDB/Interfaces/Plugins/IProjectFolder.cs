/*
 * Recursive folder node: name, direct files and nested subfolders.
 */
namespace VisualGDB.Interfaces.Plugins
{
    public interface IProjectFolder
    {
        IProjectFolder[] Subfolders { get; }
        IProjectFile[] Files { get; }
        string Name { get; }
    }
}
