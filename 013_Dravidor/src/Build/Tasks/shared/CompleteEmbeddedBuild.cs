/*
 * MSBuild task that runs the optional post-build embedded steps for a target: a memory utilization
 * report and external memory initialization files. A single helper is built from the settings
 * file, project name, cached project info for that settings file and an adapter over the task log.
 * It is disposed once both steps finish. Any failure is logged as an error and the task returns
 * false.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Threading.Tasks;
using Dravidor.Build.Tasks;
using VisualGDB.Builder;
using VisualGDB.MSBuild;

namespace Dravidor.build.tasks.shared
{
    public class CompleteEmbeddedBuild : Microsoft.Build.Utilities.Task
    {
        [Required]
        public string TargetPath { get; set; }

        [Required]
        public string VisualGDBSettingsFile { get; set; }

        public string ProjectName { get; set; }

        public string EffectiveLinkerScript { get; set; }

        public bool OutputMemoryUtilization { get; set; }

        public bool GenerateExternalMemoryInitializationFiles { get; set; }

        public override bool Execute()
        {
            try
            {
                using (var helper = new VisualGDB.MSBuild.BuildHelper(VisualGDBSettingsFile, this.ProjectName, InitializeBuiltProjectContext.GetCachedInfoForProject(VisualGDBSettingsFile), new BuildLogOutputAdapter(Log, MessageQueueingMode.None)))
                {
                    // The two flags are independent, so both steps can run (report first), or
                    // neither, in which case the helper is still created and disposed.
                    if (OutputMemoryUtilization)
                        helper.OutputMemoryUtilization(TargetPath, EffectiveLinkerScript);

                    if (GenerateExternalMemoryInitializationFiles)
                        helper.GenerateMemoryInitializationFiles(TargetPath);
                }

                return true;
            }
            catch(Exception ex)
            {
                // This also covers exceptions thrown while building the helper, so MSBuild sees a
                // failed task instead of an unhandled exception.
                SmartSwitchTask.LogErrorFromExceptionEx(Log, ex);
                return false;
            }
        }
    }
}
