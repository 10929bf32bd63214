/*
 * Reports memory utilization for the built target through a helper configured from the VisualGDB
 * settings file and project name, writing messages to the MSBuild task log.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Threading.Tasks;
using VisualGDB.Builder;
using VisualGDB.MSBuild;

namespace Dravidor.build.tasks.shared
{
    public class OutputMemoryUtilization : Microsoft.Build.Utilities.Task
    {
        [Required]
        public string TargetPath { get; set; }

        [Required]
        public string VisualGDBSettingsFile { get; set; }
        public string ProjectName { get; set; }

        public override bool Execute()
        {
            try
            {
                // Cached project info is looked up by the settings file path, and the helper is
                // disposed right after its single call.
                using (var helper = new BuildHelper(VisualGDBSettingsFile, ProjectName, Dravidor.Build.Tasks.InitializeBuiltProjectContext.GetCachedInfoForProject(VisualGDBSettingsFile), new Dravidor.Build.Tasks.BuildLogOutputAdapter(Log, Dravidor.Build.Tasks.MessageQueueingMode.None), MSBuildActionType.Default, null))
                    helper.OutputMemoryUtilization(TargetPath, null);
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including one thrown while building the helper, is logged and
                // turned into a false result, which fails the task.
                Dravidor.Build.Tasks.SmartSwitchTask.LogErrorFromExceptionEx(Log, e, false);
                return false;
            }
        }
    }
}
