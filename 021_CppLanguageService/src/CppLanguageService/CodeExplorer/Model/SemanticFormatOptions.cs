using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// How the outline formats the names of its nodes: the name parts to hide, whether scopes are
	/// trimmed from the names, and whether tags are shown after them.
	/// </summary>
	public class SemanticFormatOptions
	{
		public readonly NameFormatFlags Flags;
		public readonly bool TrimScopes;
		public readonly bool ShowTags;

		public SemanticFormatOptions(NameFormatFlags flags, bool trimScopes, bool showTags)
		{
			Flags = flags;
			TrimScopes = trimScopes;
			ShowTags = showTags;
		}
	}
}
