using ZalmeZa.Commands;
using VisualGDB.Backend.Subsystems.Build.CMake;

namespace VisualGDB.Wizard.Linux
{
    /// <summary>
    /// This is a value type, so assigning it copies every field and edits to a copy do not reach
    /// the original.
    /// </summary>
    public struct LinuxImportedProjectSettings
    {
        public SourceImportMode SourceMode;
        public CommandLineAction BuildCommand, CleanCommand;
        public string MainExecutable_RelativeToBuild;
        public string MainExecutableArgs;
        public string DebugWorkingDir_Encoded;
        public CMakeProjectSettings CMake;
    }

    /// <summary>
    /// ImportWithSubdirs is 0 and therefore the default. Member order sets the values 0 to 2.
    /// </summary>
    public enum SourceImportMode
    {
        [DisplayText("Import files to Solution Explorer preserving directory structure.")]
        ImportWithSubdirs,
        [DisplayText("Import all files to \"Source Files\" in Solution Explorer.")]
        ImportPlain,
        [DisplayText("Do not import files to Solution Explorer.Use \"File->Open\" to access them.")]
        DoNotImport,
    }
}
