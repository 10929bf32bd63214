//////////////////////////////////////////////
// This file contains utilities associated
// with work on files (file paths, move, copy, delete, etc)
//////////////////////////////////////////////

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading;

/// <summary>
/// This class contains utilities for working with files and directories
/// </summary>
public static class Cleaner
{
    /// <summary>
    /// Decides whether a file or a subdirectory should be copied
    /// </summary>
    public delegate bool PathFilter(string path, bool isDirectory);

    /// <summary>
    /// Statistics collected over a directory subtree
    /// </summary>
    public struct DirectoryStats
    {
        public long FileCount;
        public long DirectoryCount;
        public long TotalBytes;
    }

    /// <summary>
    /// This class implements a simple case-insensitive dictionary that is based on a whole directory
    /// </summary>
    public class FileIndex
    {
        readonly Dictionary<string, string> fileList;
        readonly string dir;

        /// <summary>
        /// Initialize the list of files in a given directory
        /// </summary>
        /// <param name="dir"></param>
        public FileIndex(string dir)
        {
            this.dir = dir;
            // Only top-level files are indexed, at construction time. Two names differing only in
            // case would be duplicate keys, and ToDictionary throws on those.
            fileList = Directory.GetFiles(dir).ToDictionary(x => Path.GetFileName(x), x => x, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolve a given filename in a case-insensitive manner
        /// </summary>
        /// <param name="name">Name of the file to resolve</param>
        /// <param name="returnNullIfSameCase">Return null if the file name is already correct (same cases)</param>
        /// <returns></returns>
        public string FindFile(string name, bool returnNullIfSameCase)
        {
            string ret;
            if (!fileList.TryGetValue(name, out ret))
                return null; //No such file

            // The == comparison is ordinal and case-sensitive, so null comes back only for an
            // exact match.
            if(returnNullIfSameCase && Path.GetFileName(ret) == name)
                return null; //No name conversion needed

            return ret;
        }
    }

    /// <summary>
    /// Resolve a file name inside a directory in a case-insensitive manner
    /// </summary>
    public static string FindFileInDirectory(string dir, string name, bool returnNullIfSameCase)
    {
        // A new index scans the whole directory on every call. For repeated lookups, reuse one
        // FileIndex.
        return new FileIndex(dir).FindFile(name, returnNullIfSameCase);
    }

    /// <summary>
    /// Delete a given path and optionally move the files that are in use into a location on disk
    /// </summary>
    public static void DeleteToTrash(string path, string moveToPath, bool ignoreMissingFiles = false)
    {
        var allErrors = new List<FileOperationError>();
        FileOperation.DeleteItems(PathUtilities.ToPath(path), error =>
        {
            if (error.Error == FileOpErrorCode.FileInUse && moveToPath != null)
            {
                // The holding folder is created only once some file turns out to be in use.
                if (!Directory.Exists(moveToPath))
                    Directory.CreateDirectory(moveToPath);

                try
                {
                    // The GUID prefix keeps parked names unique when the same file is parked more
                    // than once. Returning here keeps the item out of the error list.
                    FileOperation.MoveFile(PathUtilities.ToSourcePath(error.FileName), PathUtilities.ToPath(string.Format("{0}\\{1}-{2}", moveToPath, Guid.NewGuid(), PathUtil2.ToFullPath(error.FileName))));
                    return;
                }
                catch { }
            }

            // This holds other errors, and in-use files whose move failed.
            allErrors.Add(error);
        });

        int errorsNumer = 0;
        foreach (var error in allErrors)
        {
            // Missing files count as failures unless ignoreMissingFiles is set. The exception
            // reports only the count.
            if (error.Error == FileOpErrorCode.FileNotFound && ignoreMissingFiles) continue;

            errorsNumer++;
        }

        if (errorsNumer > 0)
            throw new Exception(string.Format("Failed to delete {0} items.", errorsNumer));
    }

    /// <summary>
    /// Equivalent of Directory.Exists() that considers the folder only when it contains at least one entry
    /// </summary>
    /// <param name="path">Path to directory that may or may not be empty</param>
    /// <returns>True if the directory exists and contains at least one file or subdirectory</returns>
    public static bool DirectoryHasEntries(string path)
    {
        // This returns false rather than throwing when the directory is missing.
        if (!Directory.Exists(path))
            return false;

        return Directory.GetFileSystemEntries(path).Length > 0;
    }

    /// <summary>
    /// Move a directory from one location to another one. Also handles the case when the destination is a subdirectory of the source one
    /// </summary>
    /// <param name="sourcePath">Old path</param>
    /// <param name="destPath">New path</param>
    public static void MoveDirectory(string sourcePath, string destPath)
    {
        //Preprocess the case when destination is a subfolder of the source
        //In this case we won't be able to perform an atomic directory rename, so we'll create the subfolder, move all other contents one-by-one and then rename it
        string subFolderName = null;
        // The separator is appended so that "C:\ab" is not treated as lying inside "C:\a".
        if (destPath.StartsWith(sourcePath.TrimEnd('\\') + "\\", StringComparison.InvariantCultureIgnoreCase))
        {
            Directory.CreateDirectory(destPath); //Get this directory out first (so that it does not get moved)

            // The first component of the relative path is the child of the source that holds the
            // destination. For "C:\a" to "C:\a\b\c" it is "b". That child is left in place and the
            // source is not deleted.
            subFolderName = NativePath.GetRelativePath2(sourcePath, destPath, false).Split('\\').FirstOrDefault();
            if (subFolderName == null || subFolderName == "..") throw new Exception("Invalid path while trying to move " + sourcePath + " to " + destPath);
        }

        // When the destination already exists the rename is not tried, and contents are merged
        // file by file.
        if (!Directory.Exists(destPath))
        {
            //Create all parent directories first (to least chance at other steps failing)
            Directory.CreateDirectory(Path.GetDirectoryName(destPath));

            //First, try to do a directoryRename operation (will not succeed if the directories are on different drives) - always attempt the fastest available route
            try
            {
                Directory.Move(sourcePath, destPath);
                return;
            }
            catch { }
        }

        //Otherwise try to do file moving step - rename won't succeed since the target directory already exist (so we won't lose it's attributes)
        Directory.CreateDirectory(destPath);

        foreach (var file in Directory.GetFiles(sourcePath))
        {
            //Target file could already exist (from an unfinished directory move operation or other source)
            var destFile = destPath + file.Substring(sourcePath.Length);
            if (File.Exists(destFile))
                File.Delete(destFile);

            //Move the actual file
            File.Move(file, destFile);
        }

        // The child that holds the destination is skipped, or it would be moved into itself.
        foreach (var dir in Directory.GetDirectories(sourcePath))
        {
            //Move the subdiretory
            if (subFolderName == null || StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(dir), subFolderName) != 0)
            {
                // Child paths begin with the text of sourcePath, so the remainder carries the
                // separator and the child name.
                var destDir = destPath + dir.Substring(sourcePath.Length);
                MoveDirectory(dir, destDir);
            }
        }

        //Now delete the original directory (unless it was used as destination)
        if (subFolderName == null)
            Directory.Delete(sourcePath);
    }

    //Get the last modification time of a given file path
    public static DateTime GetLastWriteTimeOrDefault(string path)
    {
        // A default DateTime (MinValue) stands for "no file or no time available".
        if (string.IsNullOrEmpty(path))
            return new DateTime();

        //If we are attempting to get the date of a nonexisting file, do not throw exceptions
        try
        {
            if (!File.Exists(path))
                return new DateTime();

            return File.GetLastWriteTime(path);
        }
        catch
        {
            return new DateTime();
        }
    }

    /// <summary>
    /// Delete one file from a given directory (does not throw if the file does not exist anymore and does not show UI on errors)
    /// </summary>
    /// <param name="dir">Directory where the file is located</param>
    /// <param name="fileName">File name to delete</param>
    public static void DeleteFileInDirectory(string dir, string fileName)
    {
        try
        {
            // If fileName is rooted, Path.Combine ignores dir.
            string fullName = Path.Combine(dir, fileName);
            if (File.Exists(fullName))
                File.Delete(fullName);
        }
        catch { }
    }

    /// <summary>
    /// Delete one file or ignore errors (does not throw if the file does not exist anymore and does not show UI on errors)
    /// </summary>
    /// <param name="fileName">File name to delete</param>
    public static void DeleteFileIfExists(string fileName)
    {
        try
        {
            // A null name is tolerated, and all exceptions are swallowed.
            if (fileName != null && File.Exists(fileName))
                File.Delete(fileName);
        }
        catch { }
    }

    /// <summary>
    /// Writes the text to the file unless the file already holds that text, so that a file a build
    /// tool reads (a generated CMake script) keeps its time stamp and causes no rebuild; the
    /// directory is made when it is missing.
    /// </summary>
    public static void WriteFile(string path, string contents)
    {
        if (File.Exists(path) && File.ReadAllText(path) == contents)
            return;
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        File.WriteAllText(path, contents);
    }

    /// <summary>
    /// Copy one file to another location
    /// </summary>
    public static void CopyFileOverwrite(string sourcePath, string destPath)
    {
        if (File.Exists(destPath))
        {
            //Make sure the destination file is non-read-only
            if ((File.GetAttributes(destPath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                File.SetAttributes(destPath, File.GetAttributes(destPath) & ~FileAttributes.ReadOnly);
        }

        try
        {
            File.Copy(sourcePath, destPath, true);
        }
        catch (Exception ex)
        {
            ThrowIfPathTooLong(ex, sourcePath, destPath);
            // If no path is too long, the original exception is rethrown with its stack intact.
            throw;
        }
    }

    /// <summary>
    /// Checks whether a file or directory operation has failed due to long file name support missing in Windows
    /// and throws a PathTooLongException containing the full file name.
    /// </summary>
    /// <param name="paths">A list of paths that caused the exception to be passed to the orginal invocation</param>
    public static void ThrowIfPathTooLong(Exception ex, params string[] paths)
    {
        if (!Platform2.IsPrimaryPlatform)
            return;

        foreach (string path in paths)
            if (path.Length >= 260)
                throw new PathTooLongException("Path too long: " + path, ex);
    }

    /// <summary>
    /// Copy all files from one directory to another
    /// </summary>
    public static void CopyDirectoryTree(string inputDirectory, string outputDirectory, PathFilter filterCallback = null)
    {
        //Make sure there are no trailing slashes
        inputDirectory = inputDirectory.TrimEnd(new char[] { '/', '\\' });
        outputDirectory = outputDirectory.TrimEnd(new char[] { '/', '\\' });

        //Process all files first
        foreach (var file in Directory.GetFiles(inputDirectory))
        {
            if (filterCallback != null && !filterCallback(file, false)) continue;
            // The +1 skips the separator. It is correct only because trailing separators were
            // trimmed above.
            var relative = file.Substring(inputDirectory.Length + 1);
            CopyFileOverwrite(file, Path.Combine(outputDirectory, relative));
        }

        //Now process all subdirectories
        foreach (var subdir in Directory.GetDirectories(inputDirectory))
        {
            // The filter sees full paths. A rejected directory skips its whole subtree.
            if (filterCallback != null && !filterCallback(subdir, true)) continue;
            var relative = subdir.Substring(inputDirectory.Length + 1);
            var newDir = Path.Combine(outputDirectory, relative);

            // Existing target directories are reused, and files in them are overwritten.
            if (!Directory.Exists(newDir))
                Directory.CreateDirectory(newDir);

            //Copy the subdirectory recursively
            CopyDirectoryTree(subdir, newDir, filterCallback);
        }
    }

    /// <summary>
    /// Write a text file but only if it has changed
    /// </summary>
    public static void WriteTextIfChanged(string path, string content)
    {
        try
        {
            // Any read failure falls through to a write. Write errors are not caught.
            if (File.Exists(path) && File.ReadAllText(path) == content)
                return;
        }
        catch
        {
        }
        File.WriteAllText(path, content);
    }

    /// <summary>
    /// Write a binary file but only if it has changed
    /// </summary>
    public static void WriteBytesIfChanged(string path, byte[] content)
    {
        try
        {
            if (File.Exists(path) && ArrayComparer.BytesEqual(File.ReadAllBytes(path), content))
                return;
        }
        catch
        {
        }
        File.WriteAllBytes(path, content);
    }

    /// <summary>
    /// Enumerate paths while splitting semicolon-separated lists into separate entries
    /// </summary>
    public static IEnumerable<string> SplitSemicolonPaths(IEnumerable<string> sourcePaths)
    {
        foreach (var path in sourcePaths)
        {
            if (path.Contains(';'))
            {
                // Split keeps empty entries, so "a;;b" or a trailing ';' yields empty strings.
                foreach (string file in path.Split(';'))
                    yield return file;
            }
            else
                yield return path;
        }
    }


    /// <summary>
    /// Enumerate files while expanding wildcards in the last path component
    /// </summary>
    public static IEnumerable<string> ExpandWildcards(IEnumerable<string> sourcePaths)
    {
        foreach (var path in sourcePaths)
        {
            if (path.IndexOfAny(new char[] { '?', '*' }) != -1)
            {
                int lastSlash = path.LastIndexOfAny(new char[] { '\\', '/' });
                // Without a separator the pattern is applied to the current directory. The matches
                // then come back relative to ".", while non-wildcard paths are made absolute.
                string firstPart = ".", secondPart = path;
                if (lastSlash != -1)
                {
                    firstPart = path.Substring(0, lastSlash);
                    secondPart = path.Substring(lastSlash + 1);
                }

                // Wildcards are expanded only in the last component here.
                string[] files = Directory.GetFiles(firstPart, secondPart);
                for (int i = 0; i < files.Length; i++)
                    yield return files[i];
            }
            else
                yield return Path.GetFullPath(path);
        }
    }

    /// <summary>
    /// Enumerate all entries below a directory that match a pattern which may contain several path components
    /// </summary>
    /// <param name="path">Initial path from which the enumeration should happen</param>
    /// <param name="pattern">Filter pattern (e.g. src*\*a??.cs)</param>
    /// <returns>Matching file system entries</returns>
    public static IEnumerable<string> SearchRecursively(string path, string pattern)
    {
        // Only the first component is matched against directories here; the rest is applied below
        // each match. For "src*\*a??.cs", mask1 is "src*" and mask2 is "*a??.cs".
        int sep = pattern.IndexOfAny(new[] { '/', '\\' });
        if (sep != -1)
        {
            string mask1 = pattern.Substring(0, sep);
            string mask2 = pattern.Substring(sep + 1);

            //Use each matching directory as a base path for the rest of the mask
            string[] allDirs = Directory.GetDirectories(path, mask1);
            for (int i = 0; i < allDirs.Length; i++)
                foreach (string file in SearchRecursively(allDirs[i], mask2))
                    yield return file;
        }
        else
        {
            // The last component matches both files and directories.
            foreach (string file in Directory.GetFileSystemEntries(path, pattern))
                yield return file;
        }
    }

    /// <summary>
    /// Expand a path that may contain wildcards in any of its components
    /// </summary>
    public static IEnumerable<string> ExpandPathPattern(string pattern)
    {
        int wildcard = pattern.IndexOfAny(new char[] { '?', '*' });
        if (wildcard == -1)
        {
            yield return Path.GetFullPath(pattern);
            yield break;
        }

        // The backward search starts at the first wildcard, so the split falls at the last
        // separator before it: "src\a*\b?.cs" gives base "src" and pattern "a*\b?.cs".
        int lastSlash = pattern.LastIndexOfAny(new char[] { '\\', '/' }, wildcard);
        string firstPart = ".", secondPart = pattern;
        if (lastSlash != -1)
        {
            firstPart = pattern.Substring(0, lastSlash);
            secondPart = pattern.Substring(lastSlash + 1);
        }

        foreach (string file in SearchRecursively(firstPart, secondPart))
            yield return file;
    }

    /// <summary>
    /// Expand a list of paths that may contain wildcards
    /// </summary>
    public static IEnumerable<string> FlattenPathPatterns(IEnumerable<string> patterns)
    {
        foreach (var pattern in patterns)
            foreach (string file in ExpandPathPattern(pattern))
                yield return file;
    }

    /// <summary>
    /// Get the size of a file in bytes
    /// </summary>
    public static long GetFileLength(string path)
    {
        // This overload shares the file for reading only, so it throws if another handle has it
        // open for writing, or if the file is missing.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            return stream.Length;
    }

    /// <summary>
    /// Delete a file, retrying until the timeout expires if the deletion fails
    /// </summary>
    public static void DeleteFileWithRetry(string path, int timeoutMs)
    {
        DateTime start = DateTime.Now;
        while (true)
        {
            // The filter retries only while the timeout has not elapsed. After that, the last
            // exception propagates unchanged.
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
                return;
            }
            catch when ((DateTime.Now - start).TotalMilliseconds < timeoutMs)
            {
                // Attempts are spaced 200 ms apart, so a timeout below 200 allows at most two
                // tries.
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>
    /// Delete a directory with everything in it, retrying until the timeout (in seconds) expires
    /// while files in it are still held open; a missing directory is no error
    /// </summary>
    public static void DeleteDirectoryWithRetry(string path, double timeoutSeconds)
    {
        DateTime start = DateTime.Now;
        while (true)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                return;
            }
            catch when ((DateTime.Now - start).TotalSeconds < timeoutSeconds)
            {
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>
    /// Count the directories, files and bytes in a directory subtree
    /// </summary>
    public static DirectoryStats MeasureDirectory(string path, IReadyState cancel = null)
    {
        var stats = default(DirectoryStats);
        // The struct is passed by ref so every recursive call adds to the same counters; passing
        // it by value would leave the caller with zeroes.
        MeasureDirectoryRecursively(ref stats, path, cancel);
        return stats;
    }

    private static void MeasureDirectoryRecursively(ref DirectoryStats stats, string path, IReadyState cancel)
    {
        // The directory itself is counted, so an empty directory yields DirectoryCount 1.
        stats.DirectoryCount++;
        // Cancellation is checked once per directory and once per file.
        if (cancel != null && cancel.IsReady)
            throw new OperationCanceledException();

        foreach (var dir in Directory.GetDirectories(path))
            MeasureDirectoryRecursively(ref stats, dir, cancel);

        foreach (var file in Directory.GetFiles(path))
        {
            if (cancel != null && cancel.IsReady)
                throw new OperationCanceledException();

            stats.FileCount++;
            stats.TotalBytes += new FileInfo(file).Length;
        }
    }

    /// <summary>
    /// Describe the free space on the drive containing a given path
    /// </summary>
    public static string DescribeDriveSpace(string path, bool returnNullOnError)
    {
        // Errors propagate unless returnNullOnError is set. The filter leaves their stack unwound
        // only when caught.
        try
        {
            string root = Path.GetPathRoot(path);
            var drive = new DriveInfo(root);
            long total = drive.TotalSize;
            long free = drive.AvailableFreeSpace;
            // A total size of 0 makes the percentage NaN rather than throwing.
            double percent = free / (double)total * 100;
            return string.Format("{0} has {1} out of {2} free ({3:f0}%)", root, KeyValueSplitter.FormatSize(free, true), KeyValueSplitter.FormatSize(total, true), percent);
        }
        catch when (returnNullOnError)
        {
            return null;
        }
    }

    /// <summary>
    /// Get the full path of a file located next to the executing assembly
    /// </summary>
    public static string GetAppRelativePath(string relativePath)
    {
        // The path is resolved against the folder holding this assembly, not the current
        // directory.
        return NativePath.GetExactCase(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), relativePath));
    }

    /// <summary>
    /// Build an index of executables found in PATH and the given extra directories, grouped by file name
    /// </summary>
    public static Dictionary<string, List<string>> IndexExecutablesOnPath(string[] extraDirectories)
    {
        // A missing PATH gives an empty list. Distinct and GroupBy use case-sensitive comparison,
        // so "Git.exe" and "git.exe" land under separate keys. Each list keeps PATH order first,
        // then the extra directories.
        return (Environment.GetEnvironmentVariable("PATH")?.Split(Path.PathSeparator) ?? new string[0])
            .Concat(extraDirectories ?? new string[0])
            .Distinct()
            .Where(Directory.Exists)
            .SelectMany(dir =>
            {
                // An unreadable directory contributes no files instead of aborting the whole
                // index.
                try
                {
                    return Directory.GetFiles(dir);
                }
                catch
                {
                    return new string[0];
                }
            })
            .Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            .GroupBy(Path.GetFileName)
            .ToDictionary(g => g.Key, g => g.ToList());
    }
}
