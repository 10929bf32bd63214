/// <summary>
/// A file that a CMake client writes into the build directory before CMake runs (a file-API
/// query); Path is relative to the build directory.
/// </summary>
public class QueryRequest
{
    public string Path;
    public string Contents;
}
