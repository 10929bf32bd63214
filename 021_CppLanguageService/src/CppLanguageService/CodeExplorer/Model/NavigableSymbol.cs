using System;
using System.Collections.Generic;
using System.Linq;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// A reference of a symbol that the Code Explorer can show and go to: its file and position, the
	/// symbol it refers to, and the line of code around it (loaded by SymbolAnnotator).
	/// </summary>
	public class NavigableSymbol
	{
		public string FileName;
		public SourceCoordinates Position;
		public int Length;
		public uint SymbolId = uint.MaxValue;
		public string Name;
		public TokenKind Kind;
		public string PreviewText;

		public NavigableSymbol()
		{
		}

		public NavigableSymbol(NavigableSymbol other)
		{
			FileName = other.FileName;
			Position = other.Position;
			Length = other.Length;
			SymbolId = other.SymbolId;
			Name = other.Name;
			Kind = other.Kind;
			PreviewText = other.PreviewText;
		}

		public SourceCoordinates GetPosition() => Position;

		public Preview GetPreview() => new Preview(PreviewText);

		/// <summary>
		/// Orders references by file, then by position.
		/// </summary>
		public string GetSortKey() => (FileName ?? "") + "|" + Position.Line.ToString("D8") + ":" + Position.CharOffset.ToString("D6");

		public struct Preview
		{
			public readonly string Text;

			public Preview(string text)
			{
				Text = text;
			}
		}
	}
}
