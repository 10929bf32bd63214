/*
 * Deploys the project outputs to the Linux deployment host without debugging. Launch options are
 * resolved first, project settings are built from them, and a log parser plus a debug launch
 * context run the deployment rules before a confirmation is shown. Whether the command appears in
 * the toolbar depends on the deployment host being valid.
 */
using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Project;
using ZalmeZa.Commands;

partial class AddIn
{
    private class DeployProjectOutput : CommandBase3
    {
        public DeployProjectOutput(AddIn parent) :
            base(parent, CommandBase3.VisibilityRule.LinuxProject, false, CommandGroup.DeployProjectOutput, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        {
        }

        public override void ApplyProjectSpecificVisibility(ProjectStatus type, VisualGDBProjectSettings2 settings, bool androidInstalled)
        {
            // For non-Linux or missing settings, a null host is passed to the validity check.
            ShowInToolbar = RemoteHostSettings.IsValid((settings?.Project as LinuxProjectSubsystemSettings)?.DeploymentHost);
        }

        public override void Execute()
        {
            ExecuteForProject(Instance, null);
        }

        public static void ExecuteForProject(AddIn instance, EnvDTE.Project prj)
        {
            GDBSessionLaunchOptions options = null;
            try
            {
                // The project is passed by ref, so the resolver can assign the project it picks to
                // prj.
                options = LaunchOptionsResolver.ResolveLaunchOptions(instance, ref prj, null);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
                // If options cannot be resolved, the method stops before anything is deployed.
                return;
            }

            try
            {
                VisualGDBProjectSettings2 settings = LaunchSettingsFactory.CreateProjectSettings(options);
                // The progress sink gets no reporter here. The deployment rules run directly on
                // the calling thread rather than through an itemized action.
                using (var updater = new BuildLogParser(new BuildLogSinks.ProgressBuildLogSink(null), BuildLogContext.Default, null, null))
                using (var sharedContext = new DebugLaunchContext(settings, AppHost.ActionRunner.Connections, options, updater, LaunchMode.Default, PathSegments.ContextKind.Default))
                    sharedContext.DeployProjectRules();
                // The confirmation flag is passed by ref, so the message call can update the
                // stored setting.
                ErrorReporter.ShowMessage("The project output(s) have been deployed.", ref AppHost.ActionRunner.Settings.Common.Other.ConfirmTargetDeployment);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
            }
        }
    }
}
