/*
 * Opens the properties UI for a project. Execute works on the startup project, while the static
 * ExecuteForProject serves any caller. A project whose ProjectNode business object is a
 * PresetsService opens its own page. Any other project gets a modal ProjectPropertiesWindow3, and
 * if a save was attempted, state is refreshed, language service settings are invalidated and the
 * project is released from the solution event sink. Delayed window actions run last. For the whole
 * call, a dispatcher filter logs unhandled exceptions raised on the current dispatcher.
 */
using System;
using System.Windows.Threading;

partial class AddIn
{
    internal class GDBProjectProperties : CommandBase3
    {
        public GDBProjectProperties(AddIn parent) :
             base(parent, CommandBase3.VisibilityRule.VisualGDBProject, false, CommandGroup.EditProperties, "{F1536EF8-92EC-443C-9ED7-FDADF150DA82}")
        {
        }

        public override void Execute()
        {
            var prj = ProjectLocator.GetStartupProject(Instance.Dte);
            if (prj == null)
                throw new System.Exception("No VisualGDB project is active. Please use a command in the context menu, or select a compatible project in Solution Explorer first.");
            ExecuteForProject(Instance, prj, null);
        }

        public static void ExecuteForProject(AddIn addIn, object objPrj, System.Type pageTypeToSelect = null)
        {
            try
            {
                // The filter is attached before any early return, and the finally block detaches
                // it, so it is removed on every path.
                Dispatcher.CurrentDispatcher.UnhandledExceptionFilter += CurrentDispatcher_UnhandledExceptionFilter;
                var prj = objPrj as EnvDTE.Project;
                if (prj == null)
                    return;
                if (prj.Object is ProjectNode proxy)
                {
                    if (proxy.BusinessObject is PresetsService advSettings)
                    {
                        advSettings.ShowProjectPropertiesPage(pageTypeToSelect, false);
                        return;
                    }
                }
                // The project's full name is read before the dialog and is used afterwards to
                // invalidate language service settings.
                string name = prj.FullName;
                var wnd = new VisualGDB.Common_GUI.WPF.ProjectPropertiesWindow3(addIn.WrapProject(prj, true), pageTypeToSelect);
                AppHost.ShowDialog(wnd);
                if (wnd.SaveAttempted)
                {
                    addIn.RefreshState();
                    addIn.Package.InvalidateLangaugeServiceSettingsForProject(name);
                    // Releasing the project comes after the refresh and the invalidation.
                    addIn.solutionEventSink.ReleaseProject(prj);
                }
                // Delayed actions run whether or not a save was attempted.
                wnd.InvokeDelayedActions();
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
            }
            finally
            {
                Dispatcher.CurrentDispatcher.UnhandledExceptionFilter -= CurrentDispatcher_UnhandledExceptionFilter;
            }
        }

        /// <summary>
        /// Only logs the exception and leaves the event arguments unchanged.
        /// </summary>
        private static void CurrentDispatcher_UnhandledExceptionFilter(object sender, DispatcherUnhandledExceptionFilterEventArgs e)
        {
            var ex = e?.Exception;
            if (ex != null)
                Diagnostics2.Log.Error(ex, "unhandled exception in properties window");
        }
    }
}
