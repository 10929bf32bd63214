namespace ZalmeZa.Parsing
{
	/// <summary>
	/// One request of the C/C++ editor to the parser (016's ParseRequestDispatcher makes them from
	/// the IDE's parse requests; 004's ParseRequestHandler serves them): the file's model, where the
	/// request stands (file, text, caret, token at the caret), the editor of the document, the word
	/// being completed, and the sink for brace matches. The handler fills Result of the typed
	/// requests; the dispatcher reads it back once Submit returns.
	/// </summary>
	public abstract class SourceParseRequest
	{
		public readonly SourceTree Source;
		public readonly ParseInputData Context;
		public readonly ParseHandler Editor;

		protected SourceParseRequest(SourceTree source, ParseInputData context, ParseHandler editor)
		{
			Source = source;
			Context = context;
			Editor = editor;
		}

		public override string ToString() => GetType().Name + " " + Context?.FileName + ":" + Context?.Caret.OneBasedText;

		/// <summary>
		/// A request about the caret position of an open file. A plain Core request only matches
		/// braces (when a sink is given).
		/// </summary>
		public class Core : SourceParseRequest
		{
			/// <summary>
			/// The word being completed (its range and text); null when there is none.
			/// </summary>
			public readonly ViewRange Immediate;

			/// <summary>
			/// Receives the bracket pairs around the caret; null when they are not wanted.
			/// </summary>
			public readonly IScopeCollector OptionalBraceSink;

			public Core(SourceTree source, ParseInputData context, ParseHandler editor, ViewRange immediate, IScopeCollector optionalBraceSink)
				: base(source, context, editor)
			{
				Immediate = immediate;
				OptionalBraceSink = optionalBraceSink;
			}
		}

		/// <summary>
		/// Code completion; IsExplicit is false for the member list shown while braces are
		/// highlighted.
		/// </summary>
		public class CodeComplete : Core
		{
			public readonly bool IsExplicit;
			public SemanticTokenSet Result;

			public CodeComplete(SourceTree source, ParseInputData context, ParseHandler editor, ViewRange immediate, IScopeCollector optionalBraceSink, bool isExplicit)
				: base(source, context, editor, immediate, optionalBraceSink)
			{
				IsExplicit = isExplicit;
			}
		}

		/// <summary>
		/// The signatures of the function called at the caret.
		/// </summary>
		public class MethodTip : Core
		{
			public OutlineInfo Result;

			public MethodTip(SourceTree source, ParseInputData context, ParseHandler editor, ViewRange immediate, IScopeCollector optionalBraceSink)
				: base(source, context, editor, immediate, optionalBraceSink)
			{
			}
		}

		/// <summary>
		/// Go to the declaration or the definition of the symbol at the caret.
		/// </summary>
		public class GoTo : Core
		{
			public readonly CommandKind GoToCommandKind;
			public IGoToProvider Result;

			public GoTo(SourceTree source, ParseInputData context, ParseHandler editor, ViewRange immediate, IScopeCollector optionalBraceSink, CommandKind goToCommandKind)
				: base(source, context, editor, immediate, optionalBraceSink)
			{
				GoToCommandKind = goToCommandKind;
			}
		}

		/// <summary>
		/// The tooltip of the symbol at the caret.
		/// </summary>
		public class DataTip : Core
		{
			public ISourceLocator Result;

			public DataTip(SourceTree source, ParseInputData context, ParseHandler editor, ViewRange immediate, IScopeCollector optionalBraceSink)
				: base(source, context, editor, immediate, optionalBraceSink)
			{
			}
		}

		/// <summary>
		/// The analysis of an expression of the file (a watch or a tooltip expression): the
		/// handler answers with the context to evaluate it in, at the scope of the declaration
		/// of the symbol at the caret; null when there is none.
		/// </summary>
		public class AnalyzeExpression : Core
		{
			public readonly ExpressionBase Expression;
			public EditorContracts.IEditorHost Result;

			public AnalyzeExpression(SourceTree source, ParseInputData context, ParseHandler editor, ViewRange immediate, IScopeCollector optionalBraceSink, ExpressionBase expression)
				: base(source, context, editor, immediate, optionalBraceSink)
			{
				Expression = expression;
			}
		}

		/// <summary>
		/// The background check of the file: its markers, errors and hidden regions.
		/// </summary>
		public class Check : Core
		{
			public ICheckResult Result;

			public Check(SourceTree source, ParseInputData context, ParseHandler editor, ViewRange immediate, IScopeCollector optionalBraceSink)
				: base(source, context, editor, immediate, optionalBraceSink)
			{
			}
		}
	}
}
