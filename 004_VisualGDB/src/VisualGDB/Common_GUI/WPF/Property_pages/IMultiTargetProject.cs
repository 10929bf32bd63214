/*
 * Lets a project report the names of all its targets.
 */
namespace VisualGDB.Common_GUI.WPF.Property_pages
{
    public interface IMultiTargetProject
    {
        string[] AllTargetNames { get; }

    }
}
