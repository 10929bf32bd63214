/*
 * Picks a clang --target flag from the preprocessor macros a compiler reports. It matches them
 * against the known targets in the tuning info under baseDir, takes the first target whose
 * expected macros are all present, and adds that target's extra flags.
 */
using System.Collections.Generic;
using CppEngine;
using MeldeTia.Tools;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;

public class ClangTargetFlags
{
    /// <summary>
    /// Returns an empty list when macros is null. Otherwise it returns one --target flag plus that
    /// target's additional flags, or nothing when no known target has all its expected macros
    /// present.
    /// </summary>
    public static List<string> BuildTargetFlags(string baseDir, IEnumerable<CodeModelEntry.PreprocessorMacro> macros)
    {
        var rv = new List<string>();

        if (macros != null)
        {
            // Maps each expected macro name to every target that lists it, so a single pass over
            // the input macros counts matches for all targets at once.
            var map = new Dictionary<string, List<ClangTargetInfo>>();
            var targets = new List<ClangTargetInfo>();
            foreach (var knownTarget in ClangEngineTuningInfo.Load(baseDir).KnownTargets)
            {
                var known = new ClangTargetInfo { Id = knownTarget.ID, ExpectedMacroCount = knownTarget.ExpectedMacros.Length, AdditionalFlags = knownTarget.AdditionalFlags };

                foreach (var m in knownTarget.ExpectedMacros)
                {
                    // A macro listed by several targets counts toward each of them.
                    if (!map.TryGetValue(m, out var list))
                    {
                        map[m] = list = new List<ClangTargetInfo>();
                    }
                    list.Add(known);
                }
                targets.Add(known);
            }
            var win32 = false;
            foreach (var macro in macros)
            {
                if (macro.Key == "_WIN32")
                {
                    win32 = true;
                }

                // Each occurrence of a key raises the counts, so a key that appears twice in the
                // input is counted twice.
                if (macro.Key != null && map.TryGetValue(macro.Key, out var matched))
                {
                    foreach (var t in matched)
                    {
                        t.MatchedMacroCount++;
                    }
                }
            }
            // Targets are tried in the order the tuning info lists them, and the first one with
            // enough matches wins; a target with no expected macros matches at once. For example,
            // a target expecting 2 macros with both present reaches 2 >= 2 and is chosen.
            foreach (var target in targets)
            {
                if (target.MatchedMacroCount >= target.ExpectedMacroCount)
                {
                    var realTarget = target.Id;
                    // With _WIN32 defined, x86 and x86_64 become x86-pc-win32 and x86_64-pc-win32;
                    // all other ids are kept as they are.
                    if (win32)
                    {
                        if(realTarget == "x86_64" || realTarget == "x86")
                        {
                            realTarget += "-pc-win32";
                        }
                    }
                    rv.Add("--target=" + realTarget);
                    foreach (var flag in target.AdditionalFlags.EnsureNotNull())
                    {
                        rv.Add(flag.Flag);
                    }
                    break;
                }
            }
        }
        return rv;
    }

    /// <summary>
    /// Match state for one call: MatchedMacroCount starts at zero and is raised while the input
    /// macros are scanned.
    /// </summary>
    class ClangTargetInfo
    {
        public string Id;
        public int ExpectedMacroCount;
        public int MatchedMacroCount;
        public ClangEngineTuningInfo.AdditionalFlag[] AdditionalFlags;
    }
}
