/*
 * Collects the preprocessor definitions, include directories and forced includes exported by
 * referenced projects, returning each kind as a de-duplicated output array. Each reference
 * supplies semicolon-separated metadata lists and the directory of the project that defined it.
 * Paths are resolved against that directory and the current directory through
 * VisualGDBTask.AddOptionFromRelativePath. With no references, the task returns true and leaves
 * all three outputs unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Dravidor.Build.Tasks
{
    /// <summary>
    /// Injects VS2017-style include paths to the items for the provided dependencies.
    /// </summary>
    public class ImportCompilationSettingsFromReferences : Task
    {
        /// <summary>
        /// Dependencies from which to import compilation settings
        /// </summary>
        public ITaskItem[] ReferencedProjectOutputs { get; set; }

        [Output]
        public string[] ResolvedIncludePaths { get; set; }

        [Output]
        public string[] ResolvedForcedIncludes { get; set; }

        [Output]
        public string[] ResolvedPreprocessorMacros { get; set; }

        public override bool Execute()
        {
            try
            {
                if (ReferencedProjectOutputs == null || ReferencedProjectOutputs.Length == 0)
                    return true;

                List<string> defs = new List<string>();
                List<string> includes = new List<string>();
                List<string> forcedIncludes = new List<string>();

                foreach (var dependency in ReferencedProjectOutputs)
                {
                    var definingProjectDir = dependency.GetMetadata("DefiningProjectDir");
                    // A reference without DefiningProjectDir metadata is skipped entirely, so none
                    // of its definitions or paths are imported.
                    if (!string.IsNullOrEmpty(definingProjectDir))
                    {
                        // This relative form is passed alongside the absolute directory, so each
                        // exported path can be resolved either way by the helper.
                        var relativeParentProjectDir = VisualGDBTask.GetRelativeFilePath(Environment.CurrentDirectory, definingProjectDir);

                        var rawDefinitions = dependency.GetMetadata("ExportedPreprocessorDefinitions") ?? "";
                        // Empty entries, such as those from a trailing ';' or empty metadata, are
                        // dropped for definitions only. Include and forced-include entries, empty
                        // ones included, are all passed to the helper.
                        foreach (var d in rawDefinitions.Split(';'))
                            if (!string.IsNullOrEmpty(d))
                                defs.Add(d);

                        var rawIncludes = dependency.GetMetadata("ExportedIncludeDirs") ?? "";
                        foreach (var d in rawIncludes.Split(';'))
                            VisualGDBTask.AddOptionFromRelativePath(includes, relativeParentProjectDir, definingProjectDir, d, "");

                        var rawForcedIncludes = dependency.GetMetadata("ExportedForcedIncludes") ?? "";
                        foreach (var d in rawForcedIncludes.Split(';'))
                            VisualGDBTask.AddOptionFromRelativePath(forcedIncludes, relativeParentProjectDir, definingProjectDir, d, "");
                    }
                }

                // Distinct removes duplicates, so two references that export the same directory or
                // macro contribute it once.
                ResolvedIncludePaths = includes.Distinct().ToArray();
                ResolvedForcedIncludes = forcedIncludes.Distinct().ToArray();
                ResolvedPreprocessorMacros = defs.Distinct().ToArray();

                return true;
            }
            catch (Exception ex)
            {
                // Any failure while reading metadata or resolving paths is logged as an error and
                // fails the task.
                SmartSwitchTask.LogErrorFromExceptionEx(Log, ex);
                return false;
            }
        }
    }
}
