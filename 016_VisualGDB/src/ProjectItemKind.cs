/// <summary>
/// Unknown is zero, so default(ProjectItemKind) is Unknown.
/// </summary>
public enum ProjectItemKind
{
    Unknown = 0,
    File = 1,
    Folder = 2,
    Project = 3,
    Filter = 4,
    Reference = 5,
}
