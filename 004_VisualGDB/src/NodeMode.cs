/// <summary>
/// Where a project stands in loading its structure (CMake configuring, a Vitis workspace being
/// parsed): the tree shows a progress node while it loads and an error node when it failed; the
/// commands that configure or build again are offered by it.
/// </summary>
public enum NodeMode
{
    Loading,
    Loaded,
    Failed,
}
