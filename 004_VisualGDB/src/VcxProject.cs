using System.Collections.Generic;
using System.Xml;

/// <summary>
/// A .vcxproj file: its items (ClCompile, ClInclude, None, ...) name the project's files.
/// </summary>
internal class VcxProject : ParsedMakefile
{
	const string MSBuildNamespace = "http://schemas.microsoft.com/developer/msbuild/2003";

	public VcxProject(string projectFile, string configuration, string platform)
		: base(projectFile, configuration, platform)
	{
	}

	protected override void CollectFiles(List<string> files, List<string> excludedFiles)
	{
		var nsManager = new XmlNamespaceManager(Document.NameTable);
		nsManager.AddNamespace("prj", MSBuildNamespace);
		// The condition must match character for character, as Visual Studio writes it, e.g.
		// '$(Configuration)|$(Platform)'=='Debug|Win32'.
		string condition = string.Format("'$(Configuration)|$(Platform)'=='{0}|{1}'", Configuration, Platform);
		foreach (XmlElement item in Document.DocumentElement.SelectNodes("prj:ItemGroup/prj:*[@Include]", nsManager))
		{
			// Project references and configuration lists are no files of the project.
			if (item.LocalName == "ProjectReference" || item.LocalName == "ProjectConfiguration")
				continue;
			string include = item.GetAttribute("Include");
			files.Add(include);
			// Exclusion is checked only when both the configuration and the platform are known.
			if (string.IsNullOrEmpty(Configuration) || string.IsNullOrEmpty(Platform))
				continue;
			foreach (XmlElement excluded in item.SelectNodes("prj:ExcludedFromBuild", nsManager))
				if (excluded.GetAttribute("Condition") == condition && excluded.InnerText.Trim() == "true")
					excludedFiles.Add(include);
		}
	}
}
