/*
 * Single project file: full path, item type, per-configuration build exclusion, macro expansion,
 * custom property lookup, and relocation by a new relative path.
 */
namespace VisualGDB.Interfaces.Plugins
{
    public interface IProjectFile
    {
        string FullPath { get; }
        void ExcludeFromBuild(string configurationName, bool exclude);
        string ExpandMacros(string configurationName, string expr);
        bool IsExcludedFromBuild(string configurationName);
        string ItemType { get; set; }
        void ReplaceRelativePath(string newRelativePath);
        string GetCustomPropertyValue(string cfgName, string propertyName);
    }
}
