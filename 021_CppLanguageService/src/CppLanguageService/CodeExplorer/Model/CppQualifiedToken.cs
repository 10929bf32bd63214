using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// A symbol occurrence that the code-database engine resolved in a parsed file: its internal id in the
	/// file index and its kind.
	/// </summary>
	public class CppQualifiedToken
	{
		public uint InternalID;
		public TokenKind Kind;

		public uint GetInternalID() => InternalID;
		public TokenKind GetKind() => Kind;
	}
}
