partial class AddIn
{
    private class GDBStartupProjectProperties : CommandBase3
    {
        public GDBStartupProjectProperties(AddIn parent) :
             base(parent, CommandBase3.VisibilityRule.VisualGDBProject, false, CommandGroup.StartupProjectProperties, "{F1536EF8-92EC-443C-9ED7-FDADF150DA82}")
        {
            DynamicStartupProject = true;
        }

        /// <summary>
        /// Does nothing, with no message, when no solution is open or no startup project is set.
        /// Otherwise it opens properties through GDBProjectProperties.ExecuteForProject.
        /// </summary>
        public override void Execute()
        {
            if (Instance.Dte.Solution?.IsOpen != true)
                return;
            if (Instance.StartupProject == null)
                return;
            GDBProjectProperties.ExecuteForProject(Instance, Instance.StartupProject, null);
        }
    }
}
