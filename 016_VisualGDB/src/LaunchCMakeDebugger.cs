/*
 * Starts a CMake debugger session for the startup project when its business object is a
 * CMakeProject. Any failure is reported instead of thrown.
 */
using System;

partial class AddIn
{
    private class LaunchCMakeDebugger : CommandBase3
    {
        public LaunchCMakeDebugger(AddIn parent) :
             base(parent, CommandBase3.VisibilityRule.CMakeProject, false, CommandGroup.LaunchCMakeDebugger, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        {
        }

        public override void Execute()
        {
            try
            {
                // The null check only matters if the helper returns null instead of throwing.
                var startupPrj = ProjectLocator.GetStartupProjectOrThrow(Instance.Dte2) ?? throw new Exception("No startup project found");
                var prxy = startupPrj.Object as ProjectNode;
                // A startup project that is not a ProjectNode and one with a different business
                // object give the same message.
                var impl = prxy?.BusinessObject as CMakeProject ?? throw new Exception("The startup project is not an advanced CMake project");
                // The project is reconfigured under the CMake debugger without a clean, and no
                // initial breakpoint is set.
                impl.StartDebugSession(false, null);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
            }
        }
    }
}
