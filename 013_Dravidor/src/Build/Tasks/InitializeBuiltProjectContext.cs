/*
 * Builds the project information for a settings file once per build and keeps it in a static,
 * process-wide cache keyed by that settings file. Execute combines the settings file, target path,
 * solution path, the referenced projects' outputs and the optional test container options into one
 * result from BuildHelper.BuildSettings. Later tasks fetch that result through
 * GetCachedInfoForProject, so this task must run first for the same settings file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using VisualGDB.MSBuild;

namespace Dravidor.Build.Tasks
{
    /// <summary>
    /// Reads the .vgdbsettings file and saves project information for further build stages
    /// </summary>
    public class InitializeBuiltProjectContext : Task
    {
        [Required]
        public string VisualGDBSettingsFile { get; set; }

        /// <summary>
        /// Path to the output that will be built with this settings file. Required to ensure $(OutDir) is resolved correctly.
        /// </summary>
        [Required]
        public string TargetPath { get; set; }


        public string SolutionPath { get; set; }

        /// <summary>
        /// Artefacts of the referenced projects.
        /// </summary>
        [Required]
        public ITaskItem[] ReferencedProjectOutputs { get; set; }
        public string TestContainerFileName { get; set; }
        public bool GenerateCoverageReports { get; set; }

        public string CoverageReportDirectory { get; set; }
        public string IntDir { get; set; }
        public string ProjectDir { get; set; }

        public InitializeBuiltProjectContext()
        {
            // The assembly locator is initialized before any VisualGDB types are used by this
            // task.
            VisualGDBAssemblyLocator.Initialize();
        }

        static VisualGDB.Interfaces.ReferencedProjectInformation ParseReferencedProjectInfo(ITaskItem item)
        {
            // A referenced project's settings file path is given relative to the directory of the
            // project that defined the item. Path.Combine joins the two, and if the metadata path
            // is already rooted, it is used as it stands.
            var definingWorkingDir = item.GetMetadata("DefiningProjectDir");
            var vgdbSetFileName = item.GetMetadata("VisualGDBSettingsFile");
            vgdbSetFileName = Path.Combine(definingWorkingDir, vgdbSetFileName);
            return new VisualGDB.Interfaces.ReferencedProjectInformation { TargetPath = item.ItemSpec, TestContainerFile = item.GetMetadata("EffectiveTestContainerFileName"), VGDBSettingsFile = vgdbSetFileName };
        }

        public override bool Execute()
        {
            VisualGDB.Interfaces.TestContainerGenerationContext testContainerOptions = null;
            // Test container options are created only when TestContainerFileName is non-null;
            // otherwise null is passed and no test container context is built.
            if(TestContainerFileName != null)
            {
                testContainerOptions = new VisualGDB.Interfaces.TestContainerGenerationContext {
                    OutputFile = TestContainerFileName,
                    GenerateCoverageReports = GenerateCoverageReports,
                    CoverageReportDirectory = CoverageReportDirectory,
                    IntDir = IntDir,
                    ProjectDir = ProjectDir,
                };
            }

            // A second run for the same settings file replaces the cached entry. There is no
            // try/catch here, so a failure in BuildSettings propagates out of Execute.
            _Cache[VisualGDBSettingsFile] = BuildHelper.BuildSettings(VisualGDBSettingsFile, TargetPath, SolutionPath, this.ReferencedProjectOutputs.Select(ParseReferencedProjectInfo).ToArray(), testContainerOptions);
            return true;
        }

        public static VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding GetCachedInfoForProject(string settingsFile)
        {
            // Lookup ignores case, so paths differing only in letter case share one entry. A
            // missing entry throws rather than returning null.
            if (_Cache.TryGetValue(settingsFile, out var ret))
                return ret;
            throw new Exception("InitializeBuiltProjectContext was not called for " + settingsFile);
        }

        /// <summary>
        /// Being static, the cache lives as long as the loaded task assembly and is shared by every
        /// instance of this task in that process.
        /// </summary>
        static Dictionary<string, VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding> _Cache = new Dictionary<string, VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding>(StringComparer.InvariantCultureIgnoreCase);
    }
}
