/*
 * Extends a build configuration with settable build, clean and rebuild commands, executable,
 * include paths and macros.
 */
namespace GalleRio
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
