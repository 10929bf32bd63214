/*
 * Adds editable include paths, macros, link inputs and debug directory to a VC configuration, plus
 * basic settings chosen by a debug flag.
 */
namespace VisualGDB.Interfaces.Plugins
{
    public interface IMSBuildConfiguration : IVCConfiguration
    {
        string IncludeDirectories { get; set; }
        string PreprocessorMacros { get; set; }
        string AdditionalDependencies { get; set; }
        string AdditionalLibraryDirectories { get; set; }
        string DebugDirectory { get; set; }
        void SetBasicSettings(bool isDebug);
    }
}
