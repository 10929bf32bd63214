using System;
using System.IO;

internal partial class CMakeProject
{
	/// <summary>
	/// Where the CMake variable is defined: the first set() or option() that names it in the CMake
	/// files that CMake read for the project's last code model (the file API's inputs, without
	/// CMake's own, generated and temporary files). The line is zero-based. False when no such
	/// statement is found.
	/// </summary>
	public bool TryFindDefinition(string name, out string fileName, out int line)
	{
		fileName = null;
		line = 0;
		var files = CurrentCodeModel?.Files;
		if (string.IsNullOrEmpty(name) || files?.Inputs == null)
			return false;

		foreach (var input in files.Inputs)
		{
			if (input.isCMake || input.isGenerated || input.isTemporary || input.path == null)
				continue;

			string path = Path.IsPathRooted(input.path) || files.RootDirectory == null ? input.path : Path.Combine(files.RootDirectory, input.path);
			if (!File.Exists(path))
				continue;

			string text = File.ReadAllText(path);
			int offset = FindDefiningStatement(text, name);
			if (offset < 0)
				continue;

			fileName = path;
			for (int i = 0; i < offset; i++)
				if (text[i] == '\n')
					line++;
			return true;
		}

		return false;
	}

	/// <summary>
	/// The offset of the first argument of the first top-level set(name ...) or option(name ...)
	/// command of the text, or -1.
	/// </summary>
	static int FindDefiningStatement(string text, string name)
	{
		var state = CMakeLexer.TokenType.Normal;
		var tokens = new CMakeLexer().Tokenize(text, ref state);
		int depth = 0;
		for (int i = 0; i < tokens.Length; i++)
		{
			var token = tokens[i];
			if (token.Type == CMakeLexer.TokenType.Bracket)
			{
				depth += text[token.Start] == '(' ? 1 : -1;
				continue;
			}

			if (depth != 0 || token.Type != CMakeLexer.TokenType.Argument || i + 2 >= tokens.Length)
				continue;

			string command = text.Substring(token.Start, token.Length());
			if (!command.Equals("set", StringComparison.OrdinalIgnoreCase) && !command.Equals("option", StringComparison.OrdinalIgnoreCase))
				continue;

			var open = tokens[i + 1];
			var argument = tokens[i + 2];
			if (open.Type == CMakeLexer.TokenType.Bracket && text[open.Start] == '(' && argument.Type == CMakeLexer.TokenType.Argument
				&& string.CompareOrdinal(text, argument.Start, name, 0, Math.Max(argument.Length(), name.Length)) == 0 && argument.Length() == name.Length)
				return argument.Start;
		}

		return -1;
	}
}
