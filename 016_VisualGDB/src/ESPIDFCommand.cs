partial class AddIn
{
    /// <summary>
    /// Restricted base class for all ESPIDF commands -- will throw an exception for other projects
    ///  </summary>
    public class ESPIDFCommand : CommandBase3
    {
        /// <summary>
        /// Action run against the startup project's ESP-IDF object on each Execute.
        /// </summary>
        private readonly System.Action<EspIdfProject> _Action;

        /// <summary>
        /// Limits visibility to a specific project kind and binds the action that Execute invokes.
        /// </summary>
        public ESPIDFCommand(AddIn parent, CommandGroup id, System.Action<EspIdfProject> action)
            : base(parent, CommandBase3.VisibilityRule.SpecificProjectKind, false, id, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        {
            _Action = action;
            DynamicStartupProject = true;
        }

        /// <summary>
        /// Unwraps the startup project's ProjectNode to reach its BusinessObject.
        /// </summary>
        protected EspIdfProject ProvideStartupProject()
        {
            var startup = Instance.StartupProject;
            if (startup?.Object is ProjectNode proxy)
            {
                if (proxy.BusinessObject is EspIdfProject result)
                {
                    return result;
                }
            }

            // A missing startup project, a non-ProjectNode object or a different business object
            // all end here instead of returning null.
            throw new System.Exception("Startup project is not an ESP-IDF project");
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
                // Lookup failures and errors thrown by the action are both reported, so Execute
                // does not throw.
                ErrorReporter.ReportException(ex);
            }
        }
    }
}
