/*
 * Settings for trimming code: ignored directories and symbol specifiers, a snippet size limit and
 * a system-directory filter.
 */
using BSPEngine;
using Dravidor;

namespace ZalmeZa.Parsing.SemanticOutline
{
	public struct CodeTrimmingSettings
	{
		public string[] IgnoredDirectories;
		public string[] IgnoredSymbolSpecifiers;
		public int SnippetSizeLimit;
		public bool IgnoreSymbolsFromSystemDirectories;
	}
}
