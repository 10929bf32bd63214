using System.Text;
using VisualGDB.Backend.NewToolchainEngine;
using ZalmeZa.Commands;

public static class FileExtensionHelper
{
	const string ShellSpecialCharacters = " \t\"'\\$`&;|<>()*?[]#~!{}";

	/// <summary>
	/// The file name as a POSIX shell reads it back: each character that the shell would treat
	/// specially gets a backslash ("my file(1)" becomes "my\ file\(1\)").
	/// </summary>
	public static string EscapeFileName(string name)
	{
		var result = new StringBuilder(name.Length);
		foreach (char c in name)
		{
			if (ShellSpecialCharacters.IndexOf(c) >= 0)
				result.Append('\\');
			result.Append(c);
		}
		return result.ToString();
	}

	/// <summary>
	/// A Linux project's toolchain as it runs on the machine of the setup (its transport decides
	/// the form of the paths); null when the project has no managed toolchain.
	/// </summary>
	internal static ToolchainInfo ToToolchain(PathSegments.LinuxToolchainSetup setup)
	{
		if (setup?.Toolchain == null)
			return null;
		return setup.Toolchain.Evaluate(setup.Environment, new EvaluationContext2(RemoteHostSettings.IsValid(setup.Host) ? setup.Host.Transport : default(TransportType)));
	}
}
