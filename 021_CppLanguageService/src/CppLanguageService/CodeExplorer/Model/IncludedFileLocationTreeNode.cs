using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// One file of the include tree that the code-database engine reports for a parsed file: the
	/// resolved path, where it was included from, and the files it includes in turn.
	/// </summary>
	public class IncludedFileLocationTreeNode
	{
		public string UniquePath;
		public string ReferencingFile;
		public int ReferencingLine;
		public IncludedFileLocationTreeNode[] IncludedFiles = new IncludedFileLocationTreeNode[0];
	}
}
