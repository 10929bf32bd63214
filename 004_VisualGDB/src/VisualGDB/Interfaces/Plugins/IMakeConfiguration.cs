/*
 * Makefile-based VC configuration whose build, clean and rebuild commands, main executable,
 * include paths, forced includes and preprocessor definitions are editable strings.
 */
namespace VisualGDB.Interfaces.Plugins
{
    public interface IMakeConfiguration : IVCConfiguration
    {
        string BuildCommand { get; set; }
        string CleanCommand { get; set; }
        string MainExecutable { get; set; }
        string RebuildCommandLine { get; set; }
        string IncludePaths { get; set; }
        string ForcedIncludes { get; set; }
        string PreprocessorDefinitions { get; set; }
    }
}
