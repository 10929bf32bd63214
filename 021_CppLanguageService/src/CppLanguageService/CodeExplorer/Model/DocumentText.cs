using System.Collections.Generic;
using System.IO;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// The text of a document as the Code Explorer reads it for tooltips and line positions: its lines,
	/// numbered from 0 like SourceCoordinates.Line.
	/// </summary>
	public class DocumentText
	{
		public struct Line
		{
			public int Number;
			public string Text;
		}

		readonly string[] _Lines;

		public DocumentText(string text)
		{
			_Lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
		}

		public static DocumentText Load(string path) => new DocumentText(File.ReadAllText(path));

		public int LineCount => _Lines.Length;

		public IEnumerable<Line> GetLines()
		{
			for (int i = 0; i < _Lines.Length; i++)
				yield return new Line { Number = i, Text = _Lines[i] };
		}
	}
}
