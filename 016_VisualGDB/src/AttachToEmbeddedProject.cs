/*
 * Attaches the debugger to an embedded target. Launch options are resolved for the project, their
 * start mode is switched to Attach, and they are handed to the add-in's debugger host.
 */
using System;
using ZalmeZa.Debugging;

partial class AddIn
{
    private class AttachToEmbeddedProject : CommandBase3
    {
        public AttachToEmbeddedProject(AddIn parent) :
             base(parent, CommandBase3.VisibilityRule.EmbeddedProject, false, CommandGroup.AttachToEmbeddedProject, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        {
        }

        public override void Execute()
        {
            // The menu command passes a null project, and the static overload lets other callers
            // pass a specific one.
            ExecuteForProject(Instance, null);
        }

        public static void ExecuteForProject(AddIn instance, EnvDTE.Project prj)
        {
            try
            {
                var options = LaunchOptionsResolver.GetLaunchOptions(instance, prj, null);
                // Only the start mode is changed, and every other resolved option is used as
                // returned.
                options.SpecialStartMode = DebugSessionStartMode.Attach;
                instance.launchGDBPlatformsDebuggerHost(options, false);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
            }
        }
    }
}
