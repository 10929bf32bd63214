/*
 * Finds executables by name in the PATH directories plus optional extra directories, caching each
 * successful lookup per instance. Under the constructor's platform check the Homebrew bin
 * directory is the only extra path; otherwise there is none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;

public class ToolchainLocator
{
    public readonly string[] ExtraSearchPaths;
    public const string HomebrewBinPath = "/opt/homebrew/bin";
    private Dictionary<string, string> _resolvedPaths = new Dictionary<string, string>();

    public ToolchainLocator()
    {
        if (Platform2.CurrentPlatform == SessionState.Stopped)
        {
            this.ExtraSearchPaths = new string[] { HomebrewBinPath };
        }
    }

    public List<string> GetSearchDirectories(string name)
    {
        return Cleaner.IndexExecutablesOnPath(this.ExtraSearchPaths).GetOrDefault(name);
    }

    public string FindExecutable(string fileName, bool throwIfNotFound = false)
    {
        lock (_resolvedPaths)
        {
            string cached;
            // The lock guards only the cache, so concurrent misses each search and the last write
            // wins.
            if (_resolvedPaths.TryGetValue(fileName, out cached))
                return cached;
        }

        string found = null;
        var pathDirs = Environment.GetEnvironmentVariable("PATH")?.Split(new char[] { Path.PathSeparator }) ?? new string[0];
        // PATH order is kept, so the first directory holding the file wins; Distinct drops
        // repeated directories.
        foreach (string dir in pathDirs.Concat(ExtraSearchPaths ?? new string[0]).Distinct())
        {
            string candidate = Path.Combine(dir, fileName);
            try
            {
                if (File.Exists(candidate))
                {
                    found = candidate;
                    break;
                }
                // On the primary platform a bare name such as gcc also matches gcc.exe, but only
                // after the exact name is tried in that same directory.
                if (Platform2.IsPrimaryPlatform && File.Exists(candidate + ".exe"))
                {
                    found = candidate + ".exe";
                    break;
                }
            }
            catch
            {
            }
        }

        // Misses are not cached, so a later call searches again.
        if (found != null)
        {
            lock (_resolvedPaths)
            {
                _resolvedPaths[fileName] = found;
            }
        }
        else if (throwIfNotFound)
        {
            throw new FileNotFoundException(fileName + " is not found in PATH");
        }

        return found;
    }
}
