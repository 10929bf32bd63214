/*
 * Declares enums naming when an importer is invoked and why reconfiguration happens, plus structs
 * for a reconfiguration tool run, with its parameterless finalizer and expected output file, and
 * for a reconfiguration request.
 */
namespace BSPEngine
{
    public enum ProjectImporterInvocationContext
    {
        Wizard,
        ProjectUpdate,
        AdvancedProjectLoad,
        ManualReconfiguration,
        ProjectSynchronizationCheck
    }

    public enum ProjectReconfigurationReason
    {
        CreateNewProject,
        RegenerateFiles,
        EditConfigurationInteractively
    }

    public struct ReconfigurationToolInvocation
    {
        public string Title;
        public CommandLineToolLaunchInfo CommandLine;
        public System.Threading.ThreadStart Finalizer;
        public string ExpectedOutputFile;
    }

    public struct ProjectReconfigurationContext
    {
        public ProjectReconfigurationReason Reason;
        public string ProjectFile;
        public string DeviceID;
    }
}
