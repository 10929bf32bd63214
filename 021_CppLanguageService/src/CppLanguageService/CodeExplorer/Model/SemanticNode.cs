using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// A node of the semantic tree that the code-database engine builds for a parsed file (a symbol, a
	/// block, an include directive or a macro), as the outline shows it.
	/// </summary>
	public abstract class SemanticNode
	{
		public readonly List<SemanticNode> Children = new List<SemanticNode>();

		/// <summary>
		/// The name shown in the outline, formatted as the options say.
		/// </summary>
		public abstract string BuildName(SemanticFormatOptions options);

		/// <summary>
		/// A name that tells the node apart from its siblings across rebuilds (null when it has none).
		/// </summary>
		public abstract string GetHintFQN();

		public abstract SourceRange GetRange(SourcePositionKind kind);

		/// <summary>
		/// The range in which the node is visible, including its leading comments and trailing parts.
		/// </summary>
		public abstract SourceRange GetFullVisibilityScope();
	}
}
