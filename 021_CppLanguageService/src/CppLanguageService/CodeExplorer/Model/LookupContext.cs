using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// Where the code-database engine found a symbol: the engine-side handle of the found entity, its
	/// kind, and the target the lookup resolved to (null when nothing was found).
	/// </summary>
	public struct LookupContext
	{
		public object Handle;
		public TokenKind Kind;
		public object Target;
	}
}
