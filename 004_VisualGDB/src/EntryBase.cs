using ZalmeZa.Building;

/// <summary>
/// A request to build a project that the package loads itself (CMake, Vitis, the embedded
/// projects): what kind of build, whether the build only has to bring the imported paths up to
/// date, and whether a full rebuild must end before the request returns. A kind of project passes
/// its own subclass to say more (the target and file to build, the test to build for).
/// </summary>
public class EntryBase
{
    public VirtualProjectBuildType m_Type;
    public bool OnlyNeedImportedPaths;
    public bool FullRebuildBeforeReturning;
}
