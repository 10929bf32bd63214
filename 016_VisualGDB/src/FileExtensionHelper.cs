using System.Text;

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
}
