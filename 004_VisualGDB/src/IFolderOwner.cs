/// <summary>
/// A project tree node that stands for a directory on the disk: its folder commands create files
/// and folders under FullPath, and refresh the node afterwards. HasNoHost tells whether the
/// project may change the directory itself (no host owns its files).
/// </summary>
public interface IFolderOwner
{
    string FullPath { get; }

    bool HasNoHost { get; }

    void Refresh();
}
