using System.Linq;
using VisualGDB.Interfaces.Plugins;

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
	/// <summary>
	/// The link options of an imported project: linking against the shared libraries and linking
	/// libgcc statically (the project synchronization changes them only when the import did).
	/// </summary>
	public bool DynamicLink;
	public bool LinkWithStaticLibGCC;

	/// <summary>
	/// The values of the configuration's Gcc and Ld rules (a list without its empty entries and
	/// its %(...) inheritance reference); expandVariables expands the MSBuild macros in them.
	/// </summary>
	public static MSBuildPropertyList Load(IVCConfiguration config, bool expandVariables)
	{
		string Get(string rule, string name) => config.GetCustomPropertyValue(rule, name, expandVariables);
		string[] GetList(string rule, string name) => (Get(rule, name) ?? "").Split(';').Where(s => s != "" && !s.StartsWith("%(")).ToArray();
		return new MSBuildPropertyList
		{
			IncludeDirectories = GetList("Gcc", "AdditionalIncludeDirectories"),
			PreprocessorMacros = GetList("Gcc", "PreprocessorDefinitions"),
			LibraryDirectories = GetList("Ld", "LibrarySearchDirectories"),
			LibraryNames = GetList("Ld", "AdditionalLibraryNames"),
			AdditionalLinkerInputs = GetList("Ld", "AdditionalLinkerInputs"),
			LinkerScript = Get("Ld", "LinkerScript"),
			GeneratePreprocessorOutput = Get("Gcc", "GeneratePreprocessorOutput") == "true",
			ExtraCFLAGS = Get("Gcc", "AdditionalOptions"),
			ExtraLDFLAGS = Get("Ld", "AdditionalOptions"),
			CStandard = Get("Gcc", "CLanguageStandard"),
			CXXStandard = Get("Gcc", "CPPLanguageStandard"),
		};
	}

	/// <summary>
	/// The given list (a new one when it is null) with the values that this list sets in place of
	/// its own; the preprocessor output is generated when either asks for it.
	/// </summary>
	public MSBuildPropertyList Update(MSBuildPropertyList list)
	{
		var result = list == null ? new MSBuildPropertyList() : (MSBuildPropertyList)list.MemberwiseClone();
		result.IncludeDirectories = IncludeDirectories ?? result.IncludeDirectories;
		result.PreprocessorMacros = PreprocessorMacros ?? result.PreprocessorMacros;
		result.LibraryDirectories = LibraryDirectories ?? result.LibraryDirectories;
		result.LibraryNames = LibraryNames ?? result.LibraryNames;
		result.AdditionalLinkerInputs = AdditionalLinkerInputs ?? result.AdditionalLinkerInputs;
		result.LinkerScript = LinkerScript ?? result.LinkerScript;
		result.GeneratePreprocessorOutput |= GeneratePreprocessorOutput;
		result.ExtraCFLAGS = ExtraCFLAGS ?? result.ExtraCFLAGS;
		result.ExtraLDFLAGS = ExtraLDFLAGS ?? result.ExtraLDFLAGS;
		result.CStandard = CStandard ?? result.CStandard;
		result.CXXStandard = CXXStandard ?? result.CXXStandard;
		return result;
	}

	/// <summary>
	/// Writes the values that are set to the configuration's Gcc and Ld rules; a list keeps the
	/// inheritance reference of its item type (%(ClCompile.X), %(Link.X)) at its end.
	/// </summary>
	public void Save(IVCConfiguration config)
	{
		void SetList(string rule, string itemType, string name, string[] value)
		{
			if (value != null)
				config.SetCustomPropertyValue(rule, name, string.Join(";", value.Concat(new[] { "%(" + itemType + "." + name + ")" })));
		}
		void Set(string rule, string name, string value)
		{
			if (value != null)
				config.SetCustomPropertyValue(rule, name, value);
		}
		SetList("Gcc", "ClCompile", "AdditionalIncludeDirectories", IncludeDirectories);
		SetList("Gcc", "ClCompile", "PreprocessorDefinitions", PreprocessorMacros);
		SetList("Ld", "Link", "LibrarySearchDirectories", LibraryDirectories);
		SetList("Ld", "Link", "AdditionalLibraryNames", LibraryNames);
		SetList("Ld", "Link", "AdditionalLinkerInputs", AdditionalLinkerInputs);
		Set("Ld", "LinkerScript", LinkerScript);
		Set("Gcc", "GeneratePreprocessorOutput", GeneratePreprocessorOutput ? "true" : "false");
		Set("Gcc", "AdditionalOptions", ExtraCFLAGS);
		Set("Ld", "AdditionalOptions", ExtraLDFLAGS);
		Set("Gcc", "CLanguageStandard", CStandard);
		Set("Gcc", "CPPLanguageStandard", CXXStandard);
	}
}
