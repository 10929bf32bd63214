using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// The code-sense document of one open file as the Code Explorer views follow it: its path, its file
	/// index (null until the code-database engine parsed it; the engine is in no part), and the events of
	/// its edits, cursor moves, parses and closing. Navigation goes through the editor callback given by
	/// the language service.
	/// </summary>
	public class SourceFile
	{
		readonly Action<string, int, int> _GoTo;

		public SourceFile(string filePath, Action<string, int, int> goTo)
		{
			FilePath = filePath;
			_GoTo = goTo;
		}

		public string FilePath { get; }

		public FileIndex Index { get; private set; }

		public event EventHandler<ParseEventArgs> Changed;
		public event EventHandler<ParseEventArgs> Parsed;

		/// <summary>
		/// Takes a new index from the engine and tells the views that a parse finished.
		/// </summary>
		public void SetIndex(FileIndex index, SourceTarget[] targets)
		{
			Index = index;
			Parsed?.Invoke(this, new ParseEventArgs.ParseResult { Targets = targets });
		}

		public void RaiseChanged(ParseEventArgs args) => Changed?.Invoke(this, args);

		/// <summary>
		/// The current text of the file on disk.
		/// </summary>
		public DocumentText GetText() => DocumentText.Load(FilePath);

		public void GoTo(SourceCoordinates position) => NavigateTo(position);

		public void NavigateTo(SourceCoordinates position) => _GoTo?.Invoke(FilePath, position.Line, position.CharOffset);

		/// <summary>
		/// Each name becomes the entity a refactoring script works on.
		/// </summary>
		public EntityManipulationSpecification[] GetManipulationTargets(string[] fullyQualifiedNames)
		{
			var result = new EntityManipulationSpecification[fullyQualifiedNames.Length];
			for (int i = 0; i < result.Length; i++)
				result[i] = new EntityManipulationSpecification(fullyQualifiedNames[i]);
			return result;
		}
	}
}
