/*
 * Settings captured when importing a Linux project: source mode, build and clean commands, main
 * executable and arguments, encoded debug directory and CMake options.
 */
using ZalmeZa.Commands;
using VisualGDB.Backend.Subsystems.Build.CMake;

namespace VisualGDB.Wizard.Linux
{
    public struct LinuxImportedProjectSettings
    {
        public SourceImportMode SourceMode;
        public CommandLineAction BuildCommand, CleanCommand;
        public string MainExecutable_RelativeToBuild;
        public string MainExecutableArgs;
        public string DebugWorkingDir_Encoded;
        public CMakeProjectSettings CMake;
    }
}
