using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// What kind of block a block node of the semantic tree is.
	/// </summary>
	public abstract class BlockInfo
	{
		public class Namespace : BlockInfo
		{
		}

		public class Class : BlockInfo
		{
		}

		public class Macro : BlockInfo
		{
		}

		/// <summary>
		/// A block of code; Statements is null when it holds no statement.
		/// </summary>
		public class Code : BlockInfo
		{
			public SourceRange[] Statements;
		}

		public class Region : BlockInfo
		{
		}

		/// <summary>
		/// A whole #if ... #endif construct.
		/// </summary>
		public class ConditionalGroup : BlockInfo
		{
		}

		/// <summary>
		/// A code block that exists under a condition.
		/// </summary>
		public class Conditional : BlockInfo
		{
		}

		/// <summary>
		/// One branch of an #if construct; IsInactive when its condition is false in this configuration.
		/// </summary>
		public class ConditionalBranch : BlockInfo
		{
			public bool IsInactive;
		}
	}
}
