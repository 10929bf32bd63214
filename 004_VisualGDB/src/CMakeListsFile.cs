using VisualGDB.Core.CMakeClient;

/// <summary>
/// The files that CMake read to configure the project (CMakeLists.txt, included scripts, the
/// toolchain file), with the source directory that they are under.
/// </summary>
public class CMakeListsFile : IIdentifiable, IItemOwner
{
    public readonly string RootDirectory;
    public readonly CMakeFileAPIModel.Files.Input[] Inputs;

    public CMakeListsFile(string rootDirectory, CMakeFileAPIModel.Files.Input[] inputs)
    {
        RootDirectory = rootDirectory;
        Inputs = inputs;
    }

    /// <summary>
    /// The project tree shows the files as one "CMake Files" folder (whatever configuration they
    /// came from), so a reloaded list replaces the folder's children in place.
    /// </summary>
    public string UniqueID => "cmake://cmake_files";
}
