using System;
using System.Collections.Generic;
using System.IO;
using BSPEngine;
using VisualGDB.TestEngine;

/// <summary>
/// A set of project templates shipped as folders (AndroidTemplatePaths, CMakeProjectTemplate,
/// KernelModuleTemplate): expanding a template copies its folder into the project directory and
/// replaces the $$NAME$$ references in file names and text files with the template's variables.
/// </summary>
class ITemplateCatalog
{
	/// <summary>
	/// The values of the $$NAME$$ references (PROJECTNAME and the wizard's other choices).
	/// </summary>
	public readonly Dictionary<string, string> Variables;

	/// <summary>
	/// The folder of the chosen template; null where the caller names a template on each
	/// ExpandTemplate call.
	/// </summary>
	public readonly string TemplateDirectory;

	/// <summary>
	/// The unit test framework of a test project: its configurable properties give the default
	/// values of the variables that the template does not set.
	/// </summary>
	public TestFrameworkDefinition.TestPlatform TestPlatform;

	public ITemplateCatalog(Dictionary<string, string> variables)
	{
		Variables = variables ?? new Dictionary<string, string>();
	}

	public ITemplateCatalog(string templateName, string templatesRoot)
		: this(new Dictionary<string, string>())
	{
		TemplateDirectory = Path.Combine(templatesRoot, templateName);
	}

	/// <summary>
	/// The folder (relative to the templates root) that a template ID names: the ID is a relative
	/// path written with either kind of slash.
	/// </summary>
	public static string ParseTemplateId(string templateId)
	{
		if (string.IsNullOrEmpty(templateId))
			throw new ArgumentException("No template ID given");
		return templateId.Replace('\\', '/').Trim('/').Replace('/', Path.DirectorySeparatorChar);
	}

	/// <summary>
	/// Copies the template folder (with its subfolders) into the target directory, expanding the
	/// variables in the names and in each text file; binary files are copied as they are. Variables
	/// that the template does not set take their values from defaults, then from the test
	/// platform's properties.
	/// </summary>
	public void ExpandTemplate(string targetDirectory, string templateDirectory, IDictionary<string, string> defaults)
	{
		if (!Directory.Exists(templateDirectory))
			throw new DirectoryNotFoundException("Missing project template: " + templateDirectory);

		var allDefaults = TestPlatform?.ConfigurableProperties?.GetDefaultPropertyValues() ?? new Dictionary<string, string>();
		if (defaults != null)
			foreach (var kv in defaults)
				allDefaults[kv.Key] = kv.Value;

		Directory.CreateDirectory(targetDirectory);
		foreach (var dir in Directory.GetDirectories(templateDirectory))
			ExpandTemplate(Path.Combine(targetDirectory, VariableHelper.ExpandVariables(Path.GetFileName(dir), Variables, allDefaults)), dir, allDefaults);

		foreach (var file in Directory.GetFiles(templateDirectory))
		{
			string target = Path.Combine(targetDirectory, VariableHelper.ExpandVariables(Path.GetFileName(file), Variables, allDefaults));
			byte[] data = File.ReadAllBytes(file);
			if (Array.IndexOf(data, (byte)0) >= 0)
				File.WriteAllBytes(target, data);
			else
				File.WriteAllText(target, VariableHelper.ExpandVariables(File.ReadAllText(file), Variables, allDefaults));
		}
	}
}
