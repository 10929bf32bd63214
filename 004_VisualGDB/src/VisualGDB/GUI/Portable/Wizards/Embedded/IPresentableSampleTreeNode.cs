/*
 * Declares a sample tree node that reports only whether it is a directory.
 */
namespace VisualGDB.GUI.Portable.Wizards.Embedded
{
    public interface IPresentableSampleTreeNode
    {
        bool IsDirectory { get; }
    }
}
