using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// A reference between two symbols of a file index: the referring symbol, the referenced one and the
	/// reference flags (0 for a reference that carries no relation).
	/// </summary>
	public class SymbolReference
	{
		public uint SymbolId;
		public uint TargetId;
		public int Flags;
		/// <summary>
		/// Where the reference is.
		/// </summary>
		public string FileName;
		public SourceCoordinates Position;

		public NavigableSymbol ToNavigableSymbol(LookupContext context) => new NavigableSymbol { FileName = FileName, Position = Position, SymbolId = TargetId };

		public uint GetTargetId() => TargetId;
	}
}
