using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// A node of the semantic tree that the code-database engine builds for a parsed file (a symbol, a
	/// block, an include directive or a macro), as the outline shows it: its name, the name that tells it
	/// apart from its siblings, its ranges and its children.
	/// </summary>
	public class SemanticNode
	{
		public readonly List<SemanticNode> Children = new List<SemanticNode>();

		public string Name;
		public string HintFQN;
		/// <summary>
		/// The range of the entity itself; DeclarationRange is its declaration (for a block, the block).
		/// </summary>
		public SourceRange EntityRange;
		public SourceRange DeclarationRange;
		/// <summary>
		/// The range in which the node is visible, including its leading comments and trailing parts.
		/// </summary>
		public SourceRange VisibilityRange;

		/// <summary>
		/// The name shown in the outline, formatted as the options say.
		/// </summary>
		public virtual string BuildName(SemanticFormatOptions options) => Name;

		/// <summary>
		/// A name that tells the node apart from its siblings across rebuilds (null when it has none).
		/// </summary>
		public string GetHintFQN() => HintFQN;

		public SourceRange GetRange(SourcePositionKind kind) => kind == SourcePositionKind.Entity ? EntityRange : DeclarationRange;

		public SourceRange GetFullVisibilityScope() => VisibilityRange;
	}
}
