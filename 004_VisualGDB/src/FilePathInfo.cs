/*
 * Pairs a file's path with a name; Context starts null, IsResolved starts false, and Directory
 * comes from the path on each read.
 */
using System.IO;

public struct FilePathInfo
{
    public readonly string Name;
    public readonly string FilePath;
    public readonly ILogger Context;
    public bool IsResolved;

    public FilePathInfo(string filePath, string name)
    {
        this.Context = null;
        this.IsResolved = false;
        this.FilePath = filePath;
        this.Name = name;
    }

    public string Directory => Path.GetDirectoryName(this.FilePath);
}
