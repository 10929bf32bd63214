/*
 * Builds a tokenizer on top of Lexer2 and declares DeclarationInfo, a record of one parsed
 * declaration that can write itself to an indented log. The Lexer constructor turns "+NAME" and
 * "-NAME" strings into a map of preprocessor symbols to 1 or 0 and passes it, with the default
 * operators, to the base constructor. GetPreprocessorTokens then forwards text to the inherited
 * Tokenize.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

public class Lexer : Lexer2
{
	/// <summary>
	/// Maps "+X" to X=1 and "-X" to X=0, so "+DEBUG" yields DEBUG=1. Entries shorter than two
	/// characters or starting with any other character are ignored, and a later entry for the same
	/// name overwrites an earlier one. A null array gives an empty map.
	/// </summary>
	static Dictionary<string, int> GetInitialPreprocessorDirectives(string[] preprocessorConfiguration)
	{
		var map = new Dictionary<string, int>();
		if (preprocessorConfiguration != null)
		{
			foreach (var item in preprocessorConfiguration)
				if (item.Length >= 2)
				{
					switch (item[0])
					{
						case '+':
							map[item.Substring(1)] = 1;
							break;
						case '-':
							map[item.Substring(1)] = 0;
							break;
					}
				}
		}
		return map;
	}

	public Lexer(string[] preprocessorConfiguration = null, bool withComments = false) : base(GetInitialPreprocessorDirectives(preprocessorConfiguration), GetDefaultOperators(), withComments)
	{
	}

	/// <summary>
	/// lastToken is passed by reference so Tokenize can read and update it, letting a caller carry
	/// it from one call into the next.
	/// </summary>
	public Token[] GetPreprocessorTokens(string text, ref TokenType lastToken, bool needSpacingData)
	{
		return Tokenize(text, ref lastToken, needSpacingData ? TokenizerFlags.ExtractSpacingData : 0);
	}

	static class TokenizerFlags
	{
		public const int ExtractSpacingData = 1;
	}
}

public struct DeclarationInfo
{
	public string[] ReturnType;
	public string Name;
	public int NameOffset;
	public DeclarationFlags ExtraFlags;
	public MemberInfo[] Parameters;
	public ParameterInfo2[] Scopes;

	/// <summary>
	/// A null ReturnType is logged as an empty list. Each scope writes its own block under the
	/// indented "Scopes:" heading.
	/// </summary>
	public void LogHeader(IndentedTextBuilder logger)
	{
		logger.WriteLine("Return types: " + string.Join(", ", ReturnType ?? new string[0]));
		logger.WriteLine("Args:");
		using (logger.Indent())
			foreach (var arg in Parameters.EnsureNotNull())
				logger.WriteLine(arg.ToString());
		logger.WriteLine("Scopes:");
		using (logger.Indent())
			foreach (var arg in Scopes.EnsureNotNull())
				arg.Log(logger);
	}

	public struct MemberInfo
	{
		public string Name;
		public string[] Type;

		public override string ToString()
		{
			return (Name.ReplaceIfNullOrEmpty(("<unnamed>"))) + ": " + string.Join(", ", Type ?? new string[0]);
		}
	}

	public struct ParameterInfo2
	{
		public string Name;
		public string FullyQualfiedName;
		public string File;
		public SymbolKind Type;
		public int Start;
		public int End;

		public void Log(IndentedTextBuilder logger)
		{
			logger.WriteLine("Name:  " + Name);
			logger.WriteLine("FQN:   " + FullyQualfiedName);
			logger.WriteLine("File:  " + PathUtil2.ToFullPath(File));
			logger.WriteLine($"Type:  {Type}");
			logger.WriteLine($"Range: {Start}..{End}");
		}
	}

	public static class NameType
	{
		public const char Namespace = '0';
		public const char Type = '1';
		public const char Function = '2';
		public const char Variable = '3';

	}

	/// <summary>
	/// Values combine with bitwise OR, e.g. IsDefinition | IsStatic = 0x03.
	/// </summary>
	[Flags]
	public enum DeclarationFlags
	{
		None = 0,
		IsDefinition = 0x01,
		IsStatic = 0x02,
		HasDefaultArguments = 0x4,
	}
}
