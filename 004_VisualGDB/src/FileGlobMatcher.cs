/*
 * Expands a relative glob pattern under a root folder by walking one path segment per directory
 * level. Segments containing wildcards are expanded through Directory.GetDirectories or
 * Directory.GetFiles, while literal segments are tested for existence. Only the last segment can
 * produce files.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class FileGlobMatcher
{
    /// <summary>Returns all files matching the specified glob-pattern</summary>
    public static string[] GetMatchingFiles(string root, string pattern)
    {
        var segments = pattern.Split(new[] { '/', '\\' }, System.StringSplitOptions.RemoveEmptyEntries);
        var result = new List<string>();
        // A missing root yields an empty array instead of an exception.
        if (Directory.Exists(root))
            GetMatchingFiles(root, segments, 0, result);
        return result.ToArray();
    }
    // Recursively collects matching file paths for a glob-like pattern.
    private static void GetMatchingFiles(string currentDir, string[] segments, int index, List<string> results)
    {
        if (index >= segments.Length)
            return;

        var segment = segments[index];
        bool isLast = (index == segments.Length - 1);
        // Only '*' and '?' make a segment a wildcard.
        bool hasWildcard = segment.Contains('*') || segment.Contains('?');

        if (isLast)
        {
            // At the leaf, match files or literal names.
            if (hasWildcard)
            {
                foreach (var file in Directory.GetFiles(currentDir, segment))
                    results.Add(file);
            }
            else
            {
                // A literal last segment is added only if a file of that name exists; a directory
                // with that name is not returned.
                var candidate = Path.Combine(currentDir, segment);
                if (File.Exists(candidate))
                    results.Add(candidate);
            }
        }
        else
        {
            // Intermediate segments must be directories.
            if (hasWildcard)
            {
                foreach (var dir in Directory.GetDirectories(currentDir, segment))
                    GetMatchingFiles(dir, segments, index + 1, results);
            }
            else
            {
                var candidate = Path.Combine(currentDir, segment);
                if (Directory.Exists(candidate))
                    GetMatchingFiles(candidate, segments, index + 1, results);
            }
        }
    }
}
