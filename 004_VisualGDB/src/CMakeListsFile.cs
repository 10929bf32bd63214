using VisualGDB.Core.CMakeClient;

/// <summary>
/// The files that CMake read to configure the project (CMakeLists.txt, included scripts, the
/// toolchain file), with the source directory that they are under.
/// </summary>
public class CMakeListsFile : IItemOwner
{
    public readonly string RootDirectory;
    public readonly CMakeFileAPIModel.Files.Input[] Inputs;

    public CMakeListsFile(string rootDirectory, CMakeFileAPIModel.Files.Input[] inputs)
    {
        RootDirectory = rootDirectory;
        Inputs = inputs;
    }
}
