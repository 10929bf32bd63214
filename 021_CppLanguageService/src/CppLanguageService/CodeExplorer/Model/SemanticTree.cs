using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// The semantic tree that a file index builds for the outline (FileIndex.BuildSemanticTree): its top
	/// nodes, and the kinds of nodes it holds.
	/// </summary>
	public class SemanticTree
	{
		public readonly List<SemanticNode> Nodes = new List<SemanticNode>();

		public class TokenNode : SemanticNode
		{
			public CppQualifiedToken Token;
			/// <summary>
			/// True for a symbol that exists only in this document (e.g. a local variable).
			/// </summary>
			public bool DocumentOnly;

			public bool IsDocumentOnlySymbol() => DocumentOnly;

			public override string BuildName(SemanticFormatOptions options)
			{
				var fqn = Token?.Scope?.Symbol?.FullName;
				if (fqn == null)
					return Name;
				return SymbolNameFormatter.FromString(fqn).ToString(options.Flags);
			}
		}

		public class BlockNode : SemanticNode
		{
			public BlockInfo Block;
		}

		public class IncludeDirectiveNode : SemanticNode
		{
			public IncludeDirective Directive;
		}

		public class MacroNode : SemanticNode
		{
		}

		public class ConditionalNode : SemanticNode
		{
		}

		/// <summary>
		/// An #include directive: the file name as written, and the file it was resolved to (null while
		/// the include tree was not loaded or the file was not found).
		/// </summary>
		public class IncludeDirective
		{
			public string FileName;
			public IncludedFileLocationTreeNode IncludedFile;
			public bool Loaded;

			public bool IsLoaded() => Loaded;
		}
	}
}
