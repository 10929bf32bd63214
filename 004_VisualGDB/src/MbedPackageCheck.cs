/*
 * Checks on project load that Python and the mbed-cli scripts are present, and raises a warning
 * carrying a repair action when they are not. Resolve does nothing while the matching load-check
 * setting is off. Otherwise it looks Python up through PythonLocator and binds a
 * MissingPackagesRepair, passing null when no Python was found. When accepted, the repair gets
 * Python if needed, installs the mbed packages if still absent, and reports Retry.
 */
using VisualGDB.Backend.ProjectLoadChecks;

partial class MbedPackageCheck : IResolver2
{
    MbedPythonClient m_pythonClient;

    public MbedPackageCheck(MbedPythonClient pythonClient)
    {
        m_pythonClient = pythonClient;
    }

    /// <summary>
    /// Returns Done whether or not a warning was bound; only the disabled setting yields Skipped.
    /// </summary>
    public CheckOutcome Resolve(IDataSourceContext ctx)
    {
        if (!AppHost.ActionRunner.Settings.Common.ProjectLoadChecks.CheckMbedPackages)
            return CheckOutcome.Skipped;

        var python = PythonLocator.Instance.FindEnvironment(m_pythonClient);
        if (python == null)
            ctx.Bind(default(PromptKind), MessageKind.Warning, new MissingPackagesRepair(null, m_pythonClient), MessageOptions.Default);
        else if (!MbedCommands.IsMbedInstalled(python))
            ctx.Bind(default(PromptKind), MessageKind.Warning, new MissingPackagesRepair(python, m_pythonClient), MessageOptions.Default);

        return CheckOutcome.Done;
    }

    /// <summary>
    /// The key of the check's one report (missing Python or mbed-cli): the same for every load,
    /// so that the report stands once.
    /// </summary>
    struct PromptKind
    {
    }

    class MissingPackagesRepair : RepairPromptBase
    {
        public readonly PythonEnvironment Package;
        readonly MbedPythonClient m_pythonClient;
        readonly ProjectRepairPrompt m_promptCache;

        public MissingPackagesRepair(PythonEnvironment package, MbedPythonClient pythonClient)
        {
            Package = package;
            m_pythonClient = pythonClient;
            // A null package or an empty RootPath selects the Python wording, otherwise the
            // mbed-cli wording; Title applies the same test.
            m_promptCache = new ProjectRepairPrompt.Alternative(ProjectRepairPromptIcon.Package, "This computer is missing " + (string.IsNullOrEmpty(Package?.RootPath) ? "a Python installation" : "mbed-cli scripts") + " required to build this project.", "Install", "Ignore");
        }

        public string Title { get { return string.IsNullOrEmpty(Package?.RootPath) ? "Missing Python" : "Missing mbed Scripts"; } }

        public ProjectRepairPrompt Prompt { get { return m_promptCache; } }

        public void ApplyResolution(RepairContext context, object option)
        {
            var answer = option as YesNoOption;
            // Only an explicit No (a YesNoOption whose Value is false) cancels; any other option,
            // including null, goes ahead with the install.
            if (answer != null && !answer.Value)
                return;

            // A null Package means no Python existed when the check ran, so Python is downloaded
            // here before the mbed check.
            var python = Package ?? PythonLocator.Instance.DownloadPython(m_pythonClient);

            if (!MbedCommands.IsMbedInstalled(python))
                MbedCommands.InstallMbedPackages(python);

            context.SetResult(PromptResult.Retry);
        }
    }
}
