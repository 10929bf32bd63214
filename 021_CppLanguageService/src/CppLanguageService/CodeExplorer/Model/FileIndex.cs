using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// STAND-IN at the boundary of the code-database engine (no part holds it): the engine's index of
	/// one parsed file, which the Code Explorer views query for the entity at a position and for jump
	/// targets. With no engine behind it the index finds no entity, and positions map to themselves.
	/// </summary>
	public class FileIndex
	{
		public readonly string FilePath;

		public FileIndex(string filePath)
		{
			FilePath = filePath;
			Annotator = new SymbolAnnotator(Symbols);
		}

		public readonly SymbolIndex Symbols = new SymbolIndex();

		/// <summary>
		/// The enclosing entities of the file in position order.
		/// </summary>
		public ScopeInfo[] Scopes = new ScopeInfo[0];

		public readonly SymbolAnnotator Annotator;

		/// <summary>
		/// Moves the coordinates to the start of the entity found at them; false when there is none.
		/// </summary>
		public bool TryFindEntity(ref SourceCoordinates coordinates, SourceKind kind) => false;

		/// <summary>
		/// Where a jump from the position goes (the position itself when the index knows no target).
		/// </summary>
		public SourceCoordinates GetJumpTarget(SourceCoordinates position, SourceKind kind) => position;

		public SourceCoordinates GetCoordinates(SourceCoordinates position, SourceKind kind) => position;

		/// <summary>
		/// The semantic tree of the file for the outline (empty: no engine parsed the file).
		/// </summary>
		public SemanticTree BuildSemanticTree(OutlineQueryFlags flags) => new SemanticTree();
	}
}
