/*
 * MSBuild task run after linking that can report the target's memory utilization and generate
 * external memory initialization files, each behind its own switch, using one BuildHelper created
 * from the settings file.
 */
using System;
using System.Web;
using System.Resources;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using VisualGDB.MSBuild;

namespace Dravidor.Build.Tasks
{
	public class CompleteEmbeddedBuild : Microsoft.Build.Utilities.Task
	{
		[Microsoft.Build.Framework.Required]
		public string TargetPath { get; set; } = null;

		[Microsoft.Build.Framework.Required]
		public string VisualGDBSettingsFile { get; set; } = null;

		public string ProjectName { get; set; } = null;

		public string EffectiveLinkerScript { get; set; } = null;
		public bool OutputMemoryUtilization { get; set; } = false;
		public bool GenerateExternalMemoryInitializationFiles { get; set; } = false;

		public override bool Execute()
		{
			try
			{
				// The helper is created and disposed even when both switches are off, in which
				// case it does no work.
				using (var builder = new BuildHelper(VisualGDBSettingsFile, ProjectName, InitializeBuiltProjectContext.GetCachedInfoForProject(VisualGDBSettingsFile), new BuildLogOutputAdapter(Log, MessageQueueingMode.None), MSBuildActionType.Normal, null))
				{
					if (OutputMemoryUtilization)
						builder.OutputMemoryUtilization(TargetPath, EffectiveLinkerScript);
					if (GenerateExternalMemoryInitializationFiles)
						builder.GenerateMemoryInitializationFiles(TargetPath);
				}

				return true;
			}
			catch(Exception ex)
			{
				// Any exception, including one from constructing the helper, goes to
				// SmartSwitchTask.LogErrorFromExceptionEx, and returning false makes MSBuild treat
				// the task as failed.
				SmartSwitchTask.LogErrorFromExceptionEx(Log, ex, false);
				return false;
			}
		}
	}
}
