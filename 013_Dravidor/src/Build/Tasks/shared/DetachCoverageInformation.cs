/*
 * MSBuild task that detaches coverage information from the built target using the list of source
 * files. The work is done by a static call, and the helper instance, created for the coverage
 * action, only forwards the returned file path to its output sinks. Errors are logged and the task
 * returns false.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Linq;
using System.Threading.Tasks;
using Dravidor.Build.Tasks;

namespace Dravidor.build.tasks.shared
{
    public class DetachCoverageInformation : Microsoft.Build.Utilities.Task
    {
        [Required]
        public string TargetPath { get; set; }

        [Required]
        public ITaskItem[] Sources { get; set; }

        [Required]
        public string VisualGDBSettingsFile { get; set; }

        [Required]
        public string ProjectName { get; set; }

        public override bool Execute()
        {
            try
            {
                using (var helper = new VisualGDB.MSBuild.BuildHelper(VisualGDBSettingsFile, this.ProjectName, InitializeBuiltProjectContext.GetCachedInfoForProject(VisualGDBSettingsFile), new BuildLogOutputAdapter(Log, MessageQueueingMode.None), VisualGDB.MSBuild.MSBuildActionType.DetachCoverageInformation))
                {
                    // Only each item's ItemSpec is passed on, so item metadata is not used.
                    string[] sources = Sources.Select(s => s.ItemSpec).ToArray();
                    string file = VisualGDB.MSBuild.BuildHelper.DetachCoverageInformation(TargetPath, sources);
                    // A null result means there is nothing to report, and no line is sent.
                    if (file != null)
                        helper.SendLineToOutputSinks(file);
                    return true;
                }
            }
            catch (Exception ex)
            {
                SmartSwitchTask.LogErrorFromExceptionEx(Log, ex);
                return false;
            }
        }
    }
}
