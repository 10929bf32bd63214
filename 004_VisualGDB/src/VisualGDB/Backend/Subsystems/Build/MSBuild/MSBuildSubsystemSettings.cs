using ZalmeZa.Commands;

namespace VisualGDB.Backend.Subsystems.Build.MSBuild
{
    /// <summary>
    /// The build settings of a project that MSBuild builds (MSBuildSubsystem2): the project file
    /// and platform, and how the makefiles it generates are run on the build machine.
    /// </summary>
    public class MSBuildSubsystemSettings : BuildSubsystemSettingsBase
    {
        /// <summary>
        /// Relative to the project directory.
        /// </summary>
        public string ProjectFile;

        /// <summary>
        /// Null builds the "VisualGDB" platform.
        /// </summary>
        public string PlatformName;

        /// <summary>
        /// Runs the generated makefiles; null for make (ninja for Ninja makefiles).
        /// </summary>
        public string MakeCommand;

        /// <summary>
        /// Added to the toolchain's environment when the makefiles run on the build machine.
        /// </summary>
        public ModifiedEnvirionment RemoteBuildEnvironment;

        /// <summary>
        /// More than 1 passes -j with this count.
        /// </summary>
        public int ParallelJobCount;

        /// <summary>
        /// Passes --no-print-directory to make.
        /// </summary>
        public bool SuppressDirectoryChangeMessages;

        public bool BuildAsRoot;
    }
}
