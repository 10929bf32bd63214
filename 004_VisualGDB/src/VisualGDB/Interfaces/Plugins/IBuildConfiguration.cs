using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using ZalmeZa.Commands;

namespace VisualGDB.Interfaces.Plugins
{
    /// <summary>
    /// The build file of a project that a wizard creates or imports (a Makefile or CMakeLists.txt):
    /// makes the build settings of one configuration of the new project.
    /// </summary>
    internal interface IBuildConfiguration
    {
        /// <summary>
        /// The build settings of the debug or release configuration, for the chosen toolchain,
        /// flags and the build-system settings that the wizard's configuration page made.
        /// </summary>
        BuildSubsystemSettingsBase CreateBuildSettings(IProjectEditContext ctx, IMakeConfiguration config, bool isDebug,
            ManagedToolchain toolchain, ToolFlags flags, CompilerSpecsProvider.ToolchainTestResult testResult,
            ToolchainType toolchainType, GlobalFlagsSettings settings, IConfigurationContext configurationContext, TestFrameworkSettings testFramework,
            RemoteHostSettings remoteHost);
    }
}
