using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// A symbol occurrence that the code-database engine resolved in a parsed file: its internal id in the
	/// file index, its kind, and the scope it declares (null for an occurrence that declares none).
	/// </summary>
	public class CppQualifiedToken
	{
		public uint InternalID;
		public TokenKind Kind;
		public QualifiedScope Scope;

		public uint GetInternalID() => InternalID;
		public TokenKind GetKind() => Kind;

		public SymbolCategory GetCategory()
		{
			switch (Kind)
			{
				case TokenKind.Variable:
					return SymbolCategory.Variable;
				case TokenKind.Function:
					return SymbolCategory.Function;
				default:
					return SymbolCategory.Other;
			}
		}

		/// <summary>
		/// The scope a token declares: the symbol with its fully qualified name, and its kind.
		/// </summary>
		public class QualifiedScope
		{
			public ScopeSymbol Symbol;
			public TokenKind Kind;

			public TokenKind GetKind() => Kind;
		}

		public class ScopeSymbol
		{
			public string FullName;
		}
	}
}
