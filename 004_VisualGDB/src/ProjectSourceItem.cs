/*
 * Represents the root node of a CMake project, built from a ProjectSourceEntry. The constructor
 * resolves the options for the entry's source directory, sets the icons and loads the entry, which
 * groups its sources into child nodes. BrowseObject exposes the project's name, type and
 * directories to the property page.
 */
using VisualGDB.CMakeClient;

internal class ProjectSourceItem : ItemNodeBase
{
    public ProjectSourceItem(ProjectHost project, ProjectSourceEntry entry) : base(project, true)
    {
        _ProjectOptions = project.GetProjectOptions(entry.SourceDirectory);
        // If the options have no connection, the default null settings are used instead.
        if (_ProjectOptions.Connection == null)
            _ProjectOptions = NullSettings.Default;

        m_ItemID = entry.ID;
        Mode = ProjectMode.Normal;
        Images = CMakeImageIndex.CMake;
        ExpandedImages = CMakeImageIndex.CMake;
        LoadSourceItem(entry);
    }

    /// <summary>
    /// Returns false if the data is not a ProjectSourceEntry or if the connection-dependent options
    /// are not ready. In that second case the entry is already stored, so the directories show it,
    /// but the children stay as they were.
    /// </summary>
    public override bool LoadSourceItem(object data)
    {
        ProjectSourceEntry deserialized = data as ProjectSourceEntry;
        if (deserialized == null)
            return false;

        _ProjectData = deserialized;
        if (!_ProjectOptions.AreConnectionDependentOptionsInitialized(deserialized.SourceDirectory))
            return false;

        // The serialized version is fixed before the sources are grouped, and the grouped result
        // replaces all existing children.
        _ProjectData.FixSerializedVersion();
        ReplaceChildren(GroupFiles(Project.SourceManagementModel.GroupTargetsByPaths, _ProjectData.SourceDirectory, deserialized.Sources, null, null));
        return true;
    }

    public override PropertyBag GetSourcePropertyObject()
    {
        return new CustomBrowseObject(new BrowseObject(this), m_DisplayName, "CMake Project Properties");
    }

    /// <summary>
    /// Reads values from the item each time, so the page reflects whatever entry was loaded last.
    /// </summary>
    public class BrowseObject
    {
        private readonly ProjectSourceItem _Item;

        public BrowseObject(ProjectSourceItem sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        public string Name => _Item.m_DisplayName;

        public string Type => "CMake Project";

        public string SourceDirectory => _Item._ProjectData.SourceDirectory;

        public string BuildDirectory => _Item._ProjectData.BuildDirectory;
    }
}
