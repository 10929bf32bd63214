using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// What a code-sense document reports to the Code Explorer views: its text changed, the selection
	/// moved, it was closed, or a parse finished (with the symbols the parse points at).
	/// </summary>
	public abstract class ParseEventArgs : EventArgs
	{
		public class ContentChanged : ParseEventArgs
		{
		}

		public class SelectionChanged : ParseEventArgs
		{
			public SourceCoordinates Position;
		}

		public class FileClosed : ParseEventArgs
		{
		}

		public class ParseResult : ParseEventArgs
		{
			public SourceTarget[] Targets;
		}
	}
}
