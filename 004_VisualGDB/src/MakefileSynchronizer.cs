/*
 * Brings a project's makefile source lists in step with the project before a build.
 * UpdateMakefiles parses the project for one configuration and platform, then picks either a
 * single specific updater or a fixed chain of three generic ones. For each updater it locates the
 * makefile and gathers sources, static libraries, excluded files and libraries of referenced
 * projects, all relative to that makefile. It then asks the updater to rewrite the makefile if
 * needed. Exceptions inside the updater loop become output lines. ResolveProjectReferences keeps
 * referenced projects on the build context, so they are computed once per context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Building;
using VisualGDBExpressions;
using System.IO;
using VisualGDBExtensibility;
using VisualGDB;

// Makefiles.cs - code that deals with underlying Makefiles
internal static class MakefileSynchronizer
{
    /// <summary>
    /// Extension method subscribed as the DiagnosticLineReceived handler below, so updater
    /// diagnostics are copied unformatted into the build output.
    /// </summary>
    static void LogDiag(this BuildProjectContext This, string val) => This.AppendOutputLine(val, OutputLineType.Raw);
    public static void UpdateMakefiles(this BuildProjectContext b, string projPath, string sourceMakefile, string config, string platform)
    {
        // Auto-update is opt-in per project; when it is off, nothing is parsed or touched.
        if (!b.Specifics.AutoUpdateMakefiles)
            return;

        // Missing inputs end the call silently, with no warning.
        if (string.IsNullOrEmpty(sourceMakefile) || config == null || platform == null || !File.Exists(sourceMakefile))
            return;
        if (Diagnostics4.VerboseLogging)
            b.AppendOutputLine(string.Format("Trying to detect if your Makefiles need updating... Using configuration: {0}|{1}", config, platform), OutputLineType.Info);

        // Source paths from the project are relative to this folder, which is also the source
        // makefile's directory.
        var dir = Path.GetDirectoryName(sourceMakefile);
        ParsedMakefile data = null;
        // A parse failure is reported as a warning and ends the call, since every later step reads
        // data.
        try { data = ProjectUtils.OpenProject(sourceMakefile, config, platform); }
        catch (Exception E) { b.AppendOutputLine("Cannot parse " + sourceMakefile + ": " + E.Message, OutputLineType.Warning); return; }

        IMakeFileUpdater autoUpdater = null;
        // A helper script gets the first chance to supply an updater. Any exception from it is
        // swallowed so the project-specific attempt on the next lines still runs.
        try { if (b.helpersScripts != null) autoUpdater = b.helpersScripts.TryCreateMakefileUpdaterIfSupported(sourceMakefile); }
        catch { }
        if (autoUpdater == null) 
            autoUpdater = b.Specifics.TryCreateMakefileUpdater(sourceMakefile);
        // A specific updater is used alone. Otherwise the three generic updaters are tried in this
        // order, until one context says not to try others.
        var updaters = autoUpdater != null ? new IMakeFileUpdater[] { autoUpdater } : 
            new IMakeFileUpdater[] { new UpdaterCatalog.GenericUpdater(null, null), new GeneratedFilesUpdaters.GeneratedFilesUpdater(sourceMakefile, "GeneratedFiles"), new FallbackUpdaters.FallbackUpdater() };
        foreach (var cur in updaters)
        {
            try
            {
                var mfName = cur.MakeFileName;
                string mf;
                // An absolute makefile name is used as is. A relative or empty one is looked up
                // through the parsed project, and a null result skips this updater.
                if (!String.IsNullOrEmpty(mfName) && Path.IsPathRooted(mfName)) 
                    mf = mfName;
                else mf = data.FindMakeFile(mfName, cur);
                if (mf == null) continue;
                if (Diagnostics4.VerboseLogging)
                    b.AppendOutputLine("Found a makefile: " + mf, OutputLineType.Info);
                // Source and library paths are made relative to this folder, the makefile's own
                // directory.
                string relPath = Path.GetDirectoryName(mf);
                var doPathSubst = cur.PerformsPathSubstitution;
                string filesHavingSpaces = null;
                // The updating context is disposed when this updater's pass ends, including on
                // break.
                using (var c = cur.BeginUpdating(sourceMakefile, mf, config))
                {
                    c.DiagnosticLineReceived += b.LogDiag;
                    List<string> sources = new List<string>(), libs = new List<string>();
                    List<string> excl;
                    // excl receives the files excluded for this configuration; sd lists sources
                    // and libraries together, split by extension below.
                    var sd = data.GetSourceAndLibFiles(out excl);
                    if (sd != null)
                        foreach (var s in sd)
                        {
                            var ext = Path.GetExtension(s).ToLower();
                            string fn;
                            // Entries starting with $( are make variable references and are not
                            // prefixed with dir.
                            if (s.StartsWith("$(")) fn = s; else fn = Path.Combine(dir, s);
                            b.VariableResolver?.ResolveVariables(dir, ref fn);
                            if (doPathSubst)
                            {
                                var subst = cur.PerformPathSubstitution(fn);
                                if (subst != null) fn = subst;
                            }
                            // Only the first path containing a space is kept, so at most one
                            // warning is written after the loop.
                            if (fn.IndexOf(' ') != -1 && filesHavingSpaces == null) filesHavingSpaces = fn;
                            // The third argument follows AlwaysUseAbsolutePaths; backslashes
                            // become forward slashes before storing.
                            var rpath = NativePath.GetRelativePath2(relPath, fn, !b.AlwaysUseAbsolutePaths);
                            // Files whose extension the context accepts as source go to sources
                            // and .a archives go to libs; everything else is dropped. The
                            // extension was lowercased, so .A also counts.
                            if (c.IsSourceExtension(ext)) sources.Add(rpath.Replace('\\', '/'));
                            else if (ext == ".a") libs.Add(rpath.Replace('\\', '/'));
                        }
                    // A null excl tells UpdateIfNeeded there is no exclusion list when the context
                    // cannot handle one.
                    if (!c.SupportsExcludedSources) excl = null;
                    if (excl != null)
                        for (int i = 0; i < excl.Count; i++)
                        {
                            // Excluded entries are rewritten in place to makefile-relative form
                            // with forward slashes. Unlike sources, they skip variable resolution
                            // and path substitution, and the third argument is always false.
                            var fn = Path.Combine(dir, excl[i]);
                            excl[i] = NativePath.GetRelativePath2(relPath, fn, false).Replace('\\', '/');
                        }
                    if (filesHavingSpaces != null)
                        b.AppendOutputLine("Found a source file with spaces in the path: \"" + filesHavingSpaces + "\". If the build fails, please rename/move it.", OutputLineType.Warning);
                    if (Diagnostics4.VerboseLogging)
                    {
                        b.AppendOutputLine(string.Format("Found {0} source file(s):", sources.Count), OutputLineType.Info);
                        foreach (var s in sources) b.AppendOutputLine("    " + s, OutputLineType.Raw);
                        b.AppendOutputLine(string.Format("Found {0} excluded file(s) for current configuration:", excl != null ? excl.Count : 0), OutputLineType.Info);
                        if (excl != null)
                            foreach (var e in excl) b.AppendOutputLine("    " + e, OutputLineType.Raw);
                    }

                    // Each element is whatever ExtractLibFromReferencedProject returned, either
                    // one value or an IList, passed on unchanged.
                    List<object> libsForReferencedProjects = new List<object>();
                    if (c.SupportsProjectReferences)
                    {

                        // Cached on the context, so later updaters in the chain reuse the same
                        // list.
                        var dependentProjFiles = b.ResolveProjectReferences(projPath, sourceMakefile);
                        if (dependentProjFiles != null)
                            foreach (var pr in dependentProjFiles)
                            {
                                var rpprr = NativePath.GetRelativePath2(dir, pr, false);
                                if (Diagnostics4.VerboseLogging)
                                    b.AppendOutputLine(String.Format("Parsing dependent project: {0}", rpprr), OutputLineType.Info);

                                // drp starts null, so the settings-file lookup below always runs
                                // first.
                                string drp = null;

                                if (drp == null)
                                {
                                    try
                                    {
                                        // First lookup: load the referenced project's settings for
                                        // this config and platform into a temporary context, and
                                        // let the updater name its makefile. Any error is ignored.
                                        var refProjFName = ProjectUtils.GetSettingsFilePath(pr, config, platform);
                                        refProjFName = ProjectFileResolver.ResolvePathProperties(refProjFName, Path.GetDirectoryName(pr), config, platform);
                                        if (File.Exists(refProjFName))
                                        {
                                            using (BuildProjectContext dependent = new BuildProjectContext(VisualGDB.VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(refProjFName, pr)), ((ProjectContext4)b).Log, null, null))
                                                drp = cur.TryFindMakefileForReferencedProject(dependent);
                                        }
                                    }
                                    catch { }
                                }

                                if (drp == null)
                                {
                                    // Second lookup: parse the referenced project and search for a
                                    // makefile with the same file name as this updater's.
                                    try { drp = ProjectUtils.OpenProject(pr, config, platform).FindMakeFile(Path.GetFileName(cur.MakeFileName), cur); }
                                    catch { }
                                }

                                // Last resort: a file named Makefile in the referenced project's
                                // folder; a relative result is then anchored at the source
                                // makefile's directory. For example, rpprr lib\x.vcxproj gives
                                // lib\Makefile, which then becomes dir\lib\Makefile.
                                if (drp == null) drp = Path.Combine(Path.GetDirectoryName(rpprr), "Makefile");
                                if (!Path.IsPathRooted(drp)) drp = Path.Combine(Path.GetDirectoryName(sourceMakefile), drp);
                                if (Diagnostics4.VerboseLogging)
                                    b.AppendOutputLine(String.Format("Found makefile: {0}", drp), OutputLineType.Info);
                                // A missing makefile skips the reference silently. A found one
                                // with no detectable target is warned about and skipped.
                                if (File.Exists(drp))
                                {
                                    object val = c.ExtractLibFromReferencedProject(rpprr, drp);
                                    if (val == null) b.AppendOutputLine(String.Format("Cannot detect target name for: {0}", drp), OutputLineType.Warning);
                                    else
                                    {
                                        if (Diagnostics4.VerboseLogging)
                                            if (val is System.Collections.IList)
                                                foreach (var item in val as System.Collections.IList)
                                                    b.AppendOutputLine(String.Format(" Adding {0} to referenced library list...", item.ToString()), OutputLineType.Info);
                                            else
                                                b.AppendOutputLine(String.Format(" Adding {0} to referenced library list...", val.ToString()), OutputLineType.Info);
                                        libsForReferencedProjects.Add(val);
                                    }
                                }
                            }
                    }
                    try
                    {
                        // True means the makefile was changed. An exception here is only a
                        // warning, and the ShouldTryOtherUpdaters check still runs.
                        if (c.UpdateIfNeeded(sources, excl, libsForReferencedProjects, libs))
                            b.AppendOutputLine(String.Format("Updated source file list in {0}. Enable verbose mode for more details.", mf), OutputLineType.Info);
                        else if (Diagnostics4.VerboseLogging)
                            b.AppendOutputLine(String.Format("No source changes detected. {0} needs no updating.", mf), OutputLineType.Info);
                    }
                    catch (Exception E) { b.AppendOutputLine("Cannot update the source file list in your Makefile: " + E.Message.TrimEnd('.') + ". Your may encounter strange build results.", OutputLineType.Warning); }
                    // Stops trying later updaters unless this context asks for them.
                    if (!c.ShouldTryOtherUpdaters) break;
                }
            }
            catch (Exception E) { b.AppendOutputLine("Failed to update makefile: " + E.Message, OutputLineType.Error); }
        }
    }

    /// <summary>
    /// Computes on the first call and stores the result on the context, so arguments of later calls
    /// are ignored. A null result is recomputed next time.
    /// </summary>
    private static IEnumerable<string> ResolveProjectReferences(this BuildProjectContext b, string sourceProject, string sourceMakefile)
    {
        if (b.projectReferenceCache == null)
            b.projectReferenceCache = ProjectUtils.GetReferencedProjects(sourceProject, sourceMakefile);
        return b.projectReferenceCache;
    }
}
