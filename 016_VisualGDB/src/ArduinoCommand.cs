partial class AddIn
{
    /// <summary>
    /// Restricted base class for all Arduino commands -- will throw an exception for other projects
    ///  </summary>
    public partial class ArduinoCommand : CommandBase3
    {
        /// <summary>
        /// Stores the action that Execute runs against the startup project's Arduino object, and
        /// limits visibility to a specific project kind.
        /// </summary>
        public ArduinoCommand(AddIn parent, CommandGroup id, System.Action<ArduinoProject> action)
            : base(parent, CommandBase3.VisibilityRule.SpecificProjectKind, false, id, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        {
            DynamicStartupProject = true;
            _Action = action;
        }

        /// <summary>
        /// Unwraps the startup project's ProjectNode to reach its BusinessObject. A missing startup
        /// project, a non-ProjectNode object or a different business object all end in an exception
        /// rather than null.
        /// </summary>
        protected ArduinoProject ProvideStartupProject()
        {
            var startup = Instance.StartupProject;
            if (startup?.Object is ProjectNode proxy)
                if (proxy.BusinessObject is ArduinoProject result)
                    return result;

            throw new System.Exception("Startup project is not an Arduino project");
        }

        public override void Execute()
        {
            try
            {
                var prj = ProvideStartupProject();
                _Action(prj);
            }
            catch (System.Exception ex)
            {
                // Failures from the lookup and from the action itself are both reported here, so
                // Execute never throws.
                ErrorReporter.ReportException(ex);
            }
        }
    }
}
