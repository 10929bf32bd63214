using BSPEngine;
using Dravidor.GUI.Portable.Legacy;
using VisualGDB.Backend.NewToolchainEngine;

namespace VisualGDB.Interfaces.Plugins
{
    /// <summary>
    /// A build-system page of the toolchain step that, once a toolchain is chosen, checks what the
    /// build system needs on the build machine and records where its tool is.
    /// </summary>
    internal interface IClassifyingConfigurationWizardStep
    {
        /// <summary>
        /// Returns the flags to use with the toolchain (the given ones where nothing changes).
        /// </summary>
        ToolFlags ResolveCMakePath(CommandRunner2 debugRunner, CommandRunner2 releaseRunner,
            ToolchainInfo toolchainInfo, ToolFlags flags, IGuiThreadInvoker invoker);
    }
}
