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

		/// <summary>
		/// The refactoring scripts the language service offers for this document (null when it offers none).
		/// </summary>
		public IScriptManager ScriptManager { get; set; }

		/// <summary>
		/// Resolves the code quotes of a refactoring script against the current text of the file.
		/// </summary>
		public IInlineNavigableQuoteResolver CreateQuoteResolver() => new TextQuoteResolver(this);

		class TextQuoteResolver : IInlineNavigableQuoteResolver
		{
			readonly SourceFile _File;

			public TextQuoteResolver(SourceFile file)
			{
				_File = file;
			}

			/// <summary>
			/// The range of the first line that contains the quote (SourceRange.Invalid when no line does).
			/// </summary>
			public SourceRange ResolveQuote(string quote)
			{
				if (string.IsNullOrEmpty(quote))
					return SourceRange.Invalid;
				foreach (var line in _File.GetText().GetLines())
				{
					int index = line.Text.IndexOf(quote, StringComparison.Ordinal);
					if (index >= 0)
						return SourceRange.MakeSingleLine(line.Number, index, index + quote.Length);
				}
				return SourceRange.Invalid;
			}
		}

		public void GoTo(SourceCoordinates position) => NavigateTo(position);

		/// <summary>
		/// Finds a symbol of the file index by its id (the name is what the caller knows it by).
		/// </summary>
		public LookupContext LookupSymbol(uint symbolId, string qualifiedName, bool exact)
		{
			if (Index == null)
				return default(LookupContext);
			return Index.Symbols.GetCursor(symbolId).CreateContext(symbolId, exact);
		}

		/// <summary>
		/// STAND-IN at the boundary of the code-database engine: a reference search runs in the engine
		/// (in no part), so it finds no reference.
		/// </summary>
		public ReferenceSearchResult FindReferences(LookupContext context, SearchScope scope) => new ReferenceSearchResult { Symbols = new NavigableSymbol[0] };

		/// <summary>
		/// Goes to the definition (or the declaration) of a symbol of the file index; the definition
		/// falls back to the declaration when it is not known.
		/// </summary>
		public void NavigateTo(string qualifiedName, uint symbolId, NavigationTarget target)
		{
			var info = Index?.Symbols.GetSymbolInfo(symbolId);
			if (info == null)
				return;
			var position = (target == NavigationTarget.Definition && info.DefinitionPosition.IsValid) ? info.DefinitionPosition : info.DeclarationPosition;
			if (position.IsValid)
				NavigateTo(position);
		}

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
