/*
 * MSBuild task that calls the static BuildHelper.DetachCoverageInformation for the target and its
 * source item paths, and sends any message it returns to the build output.
 */
using System;
using System.Linq;
using System.Web;
using System.Resources;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using VisualGDB.MSBuild;

namespace Dravidor.Build.Tasks
{
	public class DetachCoverageInformation : Microsoft.Build.Utilities.Task
	{
		[Microsoft.Build.Framework.Required]
		public string TargetPath { get; set; } = null;

		[Microsoft.Build.Framework.Required]
		public ITaskItem[] Sources { get; set; } = null;

		[Microsoft.Build.Framework.Required]
		public string VisualGDBSettingsFile { get; set; } = null;

		[Microsoft.Build.Framework.Required]
		public string ProjectName { get; set; } = null;

		public override bool Execute()
		{
			try
			{
				// The helper is created in TrackSourceFiles mode and is used here only to forward
				// the message; the detach call itself does not go through it.
				using (var builder = new BuildHelper(VisualGDBSettingsFile, ProjectName, InitializeBuiltProjectContext.GetCachedInfoForProject(VisualGDBSettingsFile), new BuildLogOutputAdapter(Log, MessageQueueingMode.None), MSBuildActionType.TrackSourceFiles, null))
				{
					var sources = Sources.Select(s => s.ItemSpec).ToArray();
					string message = VisualGDB.MSBuild.BuildHelper.DetachCoverageInformation(TargetPath, sources);
					// A null result means there is nothing to report.
					if(message != null)
						builder.SendLineToOutputSinks(message, false);
					return true;
				}
			}
			catch (Exception ex)
			{
				// Exceptions are logged through the shared helper and make the task return false.
				SmartSwitchTask.LogErrorFromExceptionEx(Log, ex, false);
				return false;
			}
		}
	}
}
