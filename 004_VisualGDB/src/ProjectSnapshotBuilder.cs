/*
 * Turns code-model entries into a project snapshot with one file record per entry, each carrying a
 * full compiler argument list. For each entry, the arguments of every sub-step are merged. The
 * caller's override runs once per distinct joined argument string. Target flags built from the
 * first override's -D macros are appended to every cached result, and include base pairs and -D
 * macros follow.
 */
using CppProjectEngine.Interfaces;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;

public static class ProjectSnapshotBuilder
{
    public static ProjectSnapshot CreateProjectSnapshot(IEnumerable<KeyValuePair<string, CodeModelEntry>> files, Func<string[], string[]> getArgsOverride)
    {
        var ret = new ProjectSnapshot();

        Dictionary<string, string[]> knownNonDefaultCpwUuids = new Dictionary<string, string[]>();
        List<string> baseArgsIncludes = null;

        foreach(var file in files)
        {
            CodeModelEntry step = file.Value;
            List<string> baseArgs = new List<string>();
            var defineArgs = new List<string>();
            var allStepArgs = new List<string>();

            foreach (var subStep in step.ExtendedInfo)
            {
                allStepArgs.AddRange(subStep.CompilerArgs);

                foreach (var includeBaseObject in subStep.IncludeBaseObjects)
                {
                    baseArgs.Add(includeBaseObject.BaseObject);
                    baseArgs.Add(includeBaseObject.BaseObjectFullPath);
                }

                foreach (var macro in subStep.PreprocessorMacros)
                    defineArgs.Add("-D" + macro.ToString());
            }

            // The space-joined arguments form the cache key, so entries with identical compiler
            // arguments reuse one override call.
            var fullStepArgs = string.Join(" ", allStepArgs.ToArray());
            string[] overridenArgs;

            if (!knownNonDefaultCpwUuids.TryGetValue(fullStepArgs, out overridenArgs))
            {
                // Caches the override result after the target flags are appended.
                overridenArgs = getArgsOverride(allStepArgs.ToArray());

                // Built only on the first cache miss; later argument sets reuse these flags even
                // when their macros differ.
                if (baseArgsIncludes == null)
                    baseArgsIncludes = ClangTargetFlags.BuildTargetFlags(AppHost.CacheRoot, overridenArgs.Where(t => t.StartsWith("-D")).Select(t => CodeModelEntry.PreprocessorMacro.FromAEqualsBForm(t.Substring(2), false)));
                knownNonDefaultCpwUuids[fullStepArgs] = overridenArgs = overridenArgs.Concat(baseArgsIncludes).ToArray();
            }

            // Arguments go in this order: override result, include base pairs, then -D macros.
            // Slashes become backslashes, so 'src/a.c' is stored as 'src\a.c'.
            var snapshot = new ProjectSnapshot.FileSnapshot { FullPath = file.Key.Replace('/', '\\'), ArgsOverride = overridenArgs.Concat(baseArgs).Concat(defineArgs).ToArray(), IncludedInBuild = true };
            ret.AllFiles.Add(snapshot);
        }

        return ret;
    }
}
