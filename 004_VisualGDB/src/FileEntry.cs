/*
 * Holds one directory-listing entry with attribute, directory, dot-entry and seconds helpers.
 */
using System;
using System.IO;

public struct FileEntry
{
    public FileAttributes Attributes;
    public string Name;
    public long Size;
    public long LastWriteTicks;

    public bool HasAttribute(FileAttributes attribute)
    {
        return (Attributes & attribute) != 0;
    }

    public bool IsDirectory
    {
        get
        {
            return HasAttribute(FileAttributes.Directory);
        }
    }

    public bool IsDotEntry
    {
        get
        {
            return Name == "." || Name == "..";
        }
    }

    /// <summary>
    /// Ticks are 100 ns units, so dividing the offset from VisualGDBUtils.UnixEpochTicks by
    /// 10,000,000 yields whole seconds, truncated to int.
    /// </summary>
    public int UnixTime { get { return (int)((LastWriteTicks - VisualGDBUtils.UnixEpochTicks) / (Int64)10000000); } }
}
