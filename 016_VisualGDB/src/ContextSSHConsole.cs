/*
 * Opens a smart terminal on either the build host or the target host of the first project context
 * in a given scope. The two constructors differ only in the kind of command identifier they
 * register. IsVisible requires Linux project settings with a valid host and puts that host's name
 * in the menu text. Execute takes the build context and opens a terminal whose settings source is
 * based on the matching toolchain.
 */
using System;
using System.Linq;
using ZalmeZa.Commands;
using VisualGDB.Backend.Subsystems.Project;
using static VisualGDB.VisualGDBSettings.CommonSettings;

partial class AddIn
{
    private class ContextSSHConsole : ContextCommandBase
    {
        private AddIn Instance;
        private ConnectionType _Type;
        private readonly ProjectScopeFilter _Scope;

        public ContextSSHConsole(AddIn parent, ContextCommandId cmd, ConnectionType type, ProjectScopeFilter scope) : base(parent.Package, cmd)
        {
            Instance = parent;
            _Type = type;
            _Scope = scope;
        }

        public ContextSSHConsole(AddIn parent, CommandGroup cmd, ConnectionType type, ProjectScopeFilter scope) : base(parent.Package, cmd)
        {
            Instance = parent;
            _Type = type;
            _Scope = scope;
        }

        public override void Execute(object obj)
        {
            // Only the first context in the scope is used. An empty scope or a null build context
            // ends in this exception.
            var iprj = Instance.solutionEventSink.GetContextsForScope(_Scope).FirstOrDefault()?.GetBuildContext(false) ?? throw new Exception("Failed to obtain the project context");
            var context = iprj;
            var hostSettings = _Type == ConnectionType.BuildHost ? context.BuildHost : context.TargetHost;
            // For the build host the toolchain comes straight from the context. For the target
            // host it is converted from the Linux toolchain setup.
            AppHost.Instance.ShowTerminal(hostSettings, new RemoteHostSettingsSource.ToolchainBased(_Type == ConnectionType.BuildHost ? context.GetToolchain() : FileExtensionHelper.ToToolchain(context.GetLinuxToolchainSetup())), context.Configuration);
        }

        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            // Any settings other than Linux project settings, or no context at all, hide the
            // command.
            if (!((Instance.solutionEventSink.GetContextsForScope(_Scope).FirstOrDefault()?.Settings?.Project) is LinuxProjectSubsystemSettings linuxProject))
                return false;

            // For anything other than the build host, the deployment host from the settings is
            // checked.
            var host = _Type == ConnectionType.BuildHost ? linuxProject.BuildHost : linuxProject.DeploymentHost;
            if (!RemoteHostSettings.IsValid(host))
                return false;
            // The menu text is rewritten on every visibility query, so it follows changes to the
            // host name.
            Text = "Open Smart Terminal for " + host.HostName;
            return true;
        }
    }
}
