/*
 * Diffs the per-file compiler overrides of an old and a new code-sense profile into a list of full
 * paths with the flags to apply, where null flags mean the file's override was dropped. Old
 * entries are indexed by path, new entries are matched against them, and unmatched old entries
 * become removals. For example, old {a.cpp: X, b.cpp: Y} and new {a.cpp: X, c.cpp: Z} give
 * [(c.cpp, Z), (b.cpp, null)].
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalleRio.CppEngine;


namespace CppProjectEngine.Interfaces
{
    public static class CodeSenseProfileComparer
    {
        public static List<KeyValuePair<string, CompilerFlagsForCodeSense>> ComputePendingFileUpdates(
            string projectDir,
            CodeSenseProfile oldProfile,
            CodeSenseProfile newProfile)
        {
            // Keys are compared case-insensitively, so paths differing only in case count as the
            // same file; a path repeated in the old profile keeps its last override.
            Dictionary<string, CompilerFlagsForCodeSense> filesToRemove = new Dictionary<string, CompilerFlagsForCodeSense>(StringComparer.InvariantCultureIgnoreCase);

            foreach (CodeSenseProfile.PerFileConfiguration file in oldProfile?.PerFileConfigurations ?? new CodeSenseProfile.PerFileConfiguration[0])
                filesToRemove[file.FilePathRelativeToProject] = file.CompilerArgumentsOverride;

            List<KeyValuePair<string, CompilerFlagsForCodeSense>> rv = new List<KeyValuePair<string, CompilerFlagsForCodeSense>>();

            foreach (CodeSenseProfile.PerFileConfiguration file in newProfile.PerFileConfigurations ?? new CodeSenseProfile.PerFileConfiguration[0])
            {
                // A file is emitted when it is new or when its override differs by object.Equals.
                if (!filesToRemove.TryGetValue(file.FilePathRelativeToProject, out var oldContents) || !object.Equals(oldContents, file.CompilerArgumentsOverride))
                {
                    string fullFileName;
                    // Relative paths are resolved against projectDir and normalized by
                    // GetFullPath, while absolute ones pass through unchanged.
                    if (!PathUtil2.IsRelative(file.FilePathRelativeToProject))
                        fullFileName = file.FilePathRelativeToProject;
                    else
                        fullFileName = Path.GetFullPath(Path.Combine(projectDir, file.FilePathRelativeToProject));

                    rv.Add(new KeyValuePair<string, CompilerFlagsForCodeSense>(fullFileName, file.CompilerArgumentsOverride));
                }

                // Setting the value to null marks the old entry as matched, so the final loop does
                // not report it as removed.
                filesToRemove[file.FilePathRelativeToProject] = null;
            }

            foreach (var file in filesToRemove)
            {
                // Only old entries that are still non-null produce a removal, so an old entry
                // whose override was already null never yields one.
                if (file.Value != null)
                    rv.Add(new KeyValuePair<string, CompilerFlagsForCodeSense>(PathUtil2.IsRelative(file.Key) ? Path.GetFullPath(Path.Combine(projectDir, file.Key)) : file.Key, null));
            }

            return rv;
        }
    }
}
