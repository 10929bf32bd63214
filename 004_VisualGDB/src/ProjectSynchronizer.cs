using System.IO;
using System.Linq;
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using ZalmeZa.Commands;

/// <summary>
/// The toolchain profiles of the MSBuild projects: for each toolchain a directory under the data
/// directory (ToolchainProfiles) with the .props file that gives the projects the toolchain's
/// directory and tools ($(ToolchainDir), $(ToolchainMake), ...), as the toolchain evaluates on
/// the build machine. ToolchainProfileCheck finds the profiles that are missing.
/// </summary>
internal static class ProjectSynchronizer
{
	public const string ToolchainPropsFile = "Toolchain.props";

	public static string ToolchainProfilesDirectory => Path.Combine(AppHost.DataDirectory, "ToolchainProfiles");

	/// <summary>
	/// The profile directory of the toolchain: its ID, followed by its version when it has one.
	/// </summary>
	public static string GetToolchainProfileDirectory(ToolchainKey key) => Path.Combine(ToolchainProfilesDirectory, string.IsNullOrEmpty(key.Version) ? key.ID : key.ID + "-" + key.Version);

	/// <summary>
	/// A profile directory holds the toolchain's .props file; one without it (or a directory that
	/// is gone) has to be written again.
	/// </summary>
	public static bool IsValidToolchainProfileDirectory(string directory) => File.Exists(Path.Combine(directory, ToolchainPropsFile));

	/// <summary>
	/// Evaluates the toolchain for the machine that runner reaches (this computer when it is null),
	/// sets its properties in environment and writes them to the toolchain's profile. An unchanged
	/// profile is left as it is unless rewrite is set.
	/// </summary>
	public static void SynchronizeToolchain(ManagedToolchain toolchain, CommandRunner2 runner, BuildEnvironment environment, bool rewrite)
	{
		var key = toolchain.Key;
		var properties = new BuildLogSink();
		var info = toolchain.Evaluate(properties, new EvaluationContext2(runner?.HostSettings?.Transport ?? default(TransportType)));
		info.WriteToolchainProperties(properties, key);
		if (environment != null)
			foreach (var property in properties.BuiltinSubstitutionVariables)
				environment.SetVariableValue(property.Key, property.Value);

		var writer = new IndentedStringWriter();
		writer.WriteLine("<Project ToolsVersion=\"4.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">");
		writer.Indent();
		writer.WriteLine("<PropertyGroup>");
		writer.Indent();
		foreach (var property in properties.BuiltinSubstitutionVariables.OrderBy(p => p.Key))
			writer.WriteLine("<" + property.Key + ">" + System.Security.SecurityElement.Escape(property.Value ?? "") + "</" + property.Key + ">");
		writer.Unindent();
		writer.WriteLine("</PropertyGroup>");
		writer.Unindent();
		writer.WriteLine("</Project>");

		string directory = GetToolchainProfileDirectory(key);
		string file = Path.Combine(directory, ToolchainPropsFile);
		Directory.CreateDirectory(directory);
		string content = writer.ToString();
		if (rewrite || !File.Exists(file) || File.ReadAllText(file) != content)
			File.WriteAllText(file, content);
	}
}
