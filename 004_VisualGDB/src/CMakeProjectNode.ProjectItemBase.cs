/// <summary>
/// Tree node for a CMake project. The constructor takes the settings registered for the project's
/// source directory, falling back to shared defaults when they carry no configuration, then sets
/// the id, category and icons and attaches the project info. Attaching refreshes the project and
/// rebuilds child nodes from its targets, while the properties view shows the name, type and
/// directories.
/// </summary>
internal class CMakeProjectNode : ProjectItemBase
{
  private ExtendedCodeModel.ProjectItemInfo _Project;

  public CMakeProjectNode(ProjectContext3 context, ExtendedCodeModel.ProjectItemInfo cmakeProj)
    : base(context, true)
  {
    Settings = context.GetSettings(cmakeProj.SourceDirectory);
    // When no configuration exists for this source directory, the shared default settings are used
    // instead.
    if (Settings.Configuration == null)
      Settings = DefaultSettings.Instance;

    ItemId = cmakeProj.Id;
    Category = ItemCategory.Project;
    ImageIndex = ProjectIcons.ImageIndex.CMake;
    ExpandedImageIndex = ProjectIcons.ImageIndex.CMake;
    Attach(cmakeProj);
  }

  public override bool Attach(object item)
  {
    var info = item as ExtendedCodeModel.ProjectItemInfo;
    if (info == null)
      return false;

    // The project is stored before the settings check, so the browse object can still read its
    // directories when the check fails.
    _Project = info;
    if (!Settings.Matches(info.SourceDirectory))
      return false;

    _Project.Refresh();
    // Children are rebuilt from the refreshed targets, grouped by path only when the context
    // option asks for it.
    SetChildren(BuildChildren(Context.Options.GroupTargetsByPaths, _Project.SourceDirectory, info.Targets, null, null));
    return true;
  }

  public override ItemProperties GetProperties()
  {
    return new CustomProperties(new BrowseObject(this), Text, "CMake Project Properties");
  }

  public class BrowseObject
  {
    private readonly CMakeProjectNode _Item;

    public BrowseObject(CMakeProjectNode sourceFileItem)
    {
      _Item = sourceFileItem;
    }

    public string Name => _Item.Text;
    public string Type => "CMake Project";
    public string SourceDirectory => _Item._Project.SourceDirectory;
    public string BuildDirectory => _Item._Project.BuildDirectory;
  }
}
