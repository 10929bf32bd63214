using System;
using System.IO;
using System.Security;
using System.Text;
using BSPEngine;

/// <summary>
/// Writes an MSBuild property sheet (.props) that a project imports (MSBuildSubsystem.WriteTestFrameworkFiles):
/// the given files imported first, then comments, property groups, and compiler and linker flags
/// as item definitions that add to the project's own (in the %(...) form that
/// MSBuildSubsystem.MergeMSBuildProperty writes). The file is written when the writer is disposed.
/// </summary>
internal class PropsFileWriter : IDisposable
{
	readonly string _Path;
	readonly StringBuilder _Body = new StringBuilder();

	public PropsFileWriter(string path, string[] imports)
	{
		_Path = path;
		foreach (var file in imports ?? new string[0])
			_Body.AppendLine("\t<Import Project=\"" + SecurityElement.Escape(file) + "\" />");
	}

	/// <summary>
	/// One XML comment a line ("--" may not stand in a comment, so it is split).
	/// </summary>
	public void WriteComments(string[] lines)
	{
		foreach (var line in lines)
			_Body.AppendLine("\t<!-- " + line.Replace("--", "- -") + " -->");
	}

	public void BeginPropertyGroup() => _Body.AppendLine("\t<PropertyGroup>");

	public void SetProperty(string name, string value) => _Body.AppendLine("\t\t<" + name + ">" + SecurityElement.Escape(value ?? "") + "</" + name + ">");

	public void EndPropertyGroup() => _Body.AppendLine("\t</PropertyGroup>");

	/// <summary>
	/// The include directories and macros for the compiler (ClCompile), the linker inputs,
	/// library directories and libraries for the linker (Link); lists that are empty are left out.
	/// </summary>
	public void WriteToolFlags(ToolFlags flags)
	{
		_Body.AppendLine("\t<ItemDefinitionGroup>");
		_Body.AppendLine("\t\t<ClCompile>");
		WriteList("ClCompile", "AdditionalIncludeDirectories", flags.IncludeDirectories);
		WriteList("ClCompile", "PreprocessorDefinitions", flags.PreprocessorMacros);
		_Body.AppendLine("\t\t</ClCompile>");
		_Body.AppendLine("\t\t<Link>");
		WriteList("Link", "AdditionalLinkerInputs", flags.AdditionalLinkerInputs);
		WriteList("Link", "LibrarySearchDirectories", flags.AdditionalLibraryDirectories);
		WriteList("Link", "AdditionalLibraryNames", flags.AdditionalLibraries);
		_Body.AppendLine("\t\t</Link>");
		_Body.AppendLine("\t</ItemDefinitionGroup>");
	}

	void WriteList(string itemType, string name, string[] values)
	{
		if (values == null || values.Length == 0)
			return;
		_Body.AppendLine("\t\t\t<" + name + ">" + SecurityElement.Escape(string.Join(";", values)) + ";%(" + itemType + "." + name + ")</" + name + ">");
	}

	public void Dispose()
	{
		File.WriteAllText(_Path, "<Project ToolsVersion=\"4.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">\r\n" + _Body + "</Project>\r\n");
	}
}
