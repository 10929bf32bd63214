using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using VisualGDB.TestEngine;

/// <summary>
/// The unit test framework a project uses: its definition and the folder it is installed in, the
/// values the project gives its configurable properties, and the framework's settings for the
/// project's kind of target (Configuration, null where unit tests are disabled).
/// </summary>
public class TestFrameworkSettings
{
	public TestFrameworkDefinition Definition;
	public string Directory;
	public Dictionary<string, string> Properties;
	public TestFrameworkDefinition.TestPlatform Configuration;

	/// <summary>
	/// The values the framework's variables take where the build does not define them: the
	/// project's property values over the framework's defaults.
	/// </summary>
	public Dictionary<string, string> VariableDefaults
	{
		get
		{
			var result = Configuration?.ConfigurableProperties?.GetDefaultPropertyValues() ?? new Dictionary<string, string>();
			if (Properties != null)
				foreach (var kv in Properties)
					result[kv.Key] = kv.Value;
			return result;
		}
	}

	/// <summary>
	/// The framework's include directories with the variables expanded.
	/// </summary>
	public IEnumerable<string> GetIncludeDirs(Dictionary<string, string> variables)
	{
		var defaults = VariableDefaults;
		return (Configuration?.AdditionalIncludeDirs ?? new string[0]).Select(d => VariableHelper.ExpandVariables(d, variables, defaults)).ToArray();
	}

	/// <summary>
	/// The framework's preprocessor macros with the variables expanded.
	/// </summary>
	public IEnumerable<string> GetPreprocessorMacros(Dictionary<string, string> variables)
	{
		var defaults = VariableDefaults;
		return (Configuration?.AdditionalPreprocessorMacros ?? new string[0]).Select(d => VariableHelper.ExpandVariables(d, variables, defaults)).ToArray();
	}

	/// <summary>
	/// The framework's settings for one kind of target: its common settings with those of the
	/// target's platform merged over them; null when the framework does not support the platform.
	/// </summary>
	public static TestFrameworkDefinition.TestPlatform CreateConfiguration(TestFrameworkDefinition framework, ToolchainType type)
	{
		TestFrameworkDefinition.TestPlatform platform;
		switch (type)
		{
			case ToolchainType.Embedded:
				platform = framework.Embedded;
				break;
			case ToolchainType.Linux:
				platform = framework.Linux;
				break;
			case ToolchainType.Windows:
				platform = framework.Windows;
				break;
			case ToolchainType.AndroidApp:
			case ToolchainType.AndroidTool:
				platform = framework.Android;
				break;
			default:
				platform = null;
				break;
		}
		if (platform == null)
			return null;
		return TestFrameworkDefinition.TestPlatform.Merge(framework.Common, platform);
	}
}
