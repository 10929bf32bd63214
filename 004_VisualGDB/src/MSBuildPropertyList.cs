/// <summary>
/// The compiler and linker settings of an MSBuild configuration as its property pages hold them:
/// made from an imported project's settings (BuildSettingsConverter.ToCompilerSettings), with
/// directories relative to the project. A value left null is not set.
/// </summary>
public class MSBuildPropertyList
{
	public string[] IncludeDirectories;
	public string[] PreprocessorMacros;
	public string[] LibraryDirectories;
	public string[] LibraryNames;
	public string[] AdditionalLinkerInputs;
	public string LinkerScript;
	public bool GeneratePreprocessorOutput;
	public string ExtraCFLAGS;
	public string ExtraLDFLAGS;
	/// <summary>
	/// The MSBuild option of the C and C++ language standards (CLanguageStandard.MSBuildOption).
	/// </summary>
	public string CStandard;
	public string CXXStandard;
}
