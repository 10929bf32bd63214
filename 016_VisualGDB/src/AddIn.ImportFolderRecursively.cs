/*
 * Defines a context command that keeps its parent AddIn and decides whether a project item counts
 * as a filter by reading its "Filter" property.
 */
using EnvDTE;

partial class AddIn
{
    private partial class ImportFolderRecursively : ContextCommandBase
    {
        private AddIn Instance;

        public ImportFolderRecursively(AddIn parent) : base(parent.Package, ContextCommandId.ImportFolderRecursively)
        {
            Instance = parent;
        }

        /// <summary>
        /// Returns true when the item has a non-blank "Filter" property value.
        /// </summary>
        private bool IsTopLevelFilter(EnvDTE.ProjectItem folder, bool defaultValue = true)
        {
            try
            {
                // A missing value gives null and a whitespace-only value trims to empty, so both
                // return false.
                return !string.IsNullOrEmpty(folder.Properties.Item("Filter")?.Value?.ToString()?.Trim());
            }
            catch (System.Exception e)
            {
                Diagnostics2.Log.Error(e, "failed to query VCFilter properties");
                // The default is true, so an item whose properties cannot be read is treated as a
                // filter.
                return defaultValue;
            }
        }
    }
}
