/*
 * Base for create-from-use actions on an identifier at a marked span. CreateFromUse accepts four
 * listed kinds, analyzes the usage with AnalyzeUsage, and picks a constructor, function or field
 * stub action. Matches later maps the saved name position through the analyzer and re-runs
 * AnalyzeUsage on the current buffer text. It converts the found positions to offsets through
 * OffsetAdapter and passes the filled UsageSlot to the subclass's Apply.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using ZalmeZa.Editor.Coordinates;

internal abstract class UsageAction : INode
{
	/// <summary>
	/// Usage found at creation; Matches reuses only its NameSpan and recomputes the rest.
	/// </summary>
	protected readonly UsageInfo Props;
	protected readonly UsageContext SourceFile;

	/// <summary>
	/// Line/column positions of one usage; every part starts Invalid and stays so when not found.
	/// </summary>
	public struct UsageInfo
	{
		public SourceCoordinates NameSpan;
		public string UsageText;
		public SourceCoordinates InitializerStart;
		public SourceRange ExpressionSpan;
		/// <summary>
		/// A single position: the call's closing ")", or its "(" when the argument list is empty.
		/// </summary>
		public SourceCoordinates ParenthesesSpan;
		public SourceRange InitializerSpan;

		public bool HasParentheses { get { return ParenthesesSpan.Valid; } }
		public bool HasInitializer { get { return InitializerStart.Valid; } }
		public bool HasInitializerSpan { get { return InitializerSpan.d(); } }
		public bool IsValid { get { return NameSpan.Valid && !string.IsNullOrEmpty(UsageText); } }
	}

	public struct UsageContext
	{
		public CppFileSession Context;
		public ITextBuffer Document;
	}

	/// <summary>
	/// UsageInfo plus offsets for its seven positions, written through OffsetAdapter.SetOffset,
	/// each -1 where the position is invalid; the Statement offsets come from InitializerSpan.
	/// </summary>
	protected struct UsageSlot
	{
		public UsageInfo Info;
		public int NameStartOffset;
		public int InitializerStartOffset;
		public int ExpressionStartOffset;
		public int ExpressionEndOffset;
		public int ParenthesisOffset;
		public int StatementStartOffset;
		public int StatementEndOffset;
	}

	protected UsageAction(UsageInfo props, UsageContext sfp)
	{
		Props = props;
		SourceFile = sfp;
	}

	/// <summary>
	/// FunctionStubAction, ConstructorStubAction and FieldStubAction return false when their dialog
	/// does not end with OK.
	/// </summary>
	protected abstract bool Apply(ClangSourceAnalyzer sync, SourceCoordinates location, UsageSlot slot);

	public virtual INode Parent
	{
		get { return null; }
	}

	public virtual INode[] Children
	{
		get { return null; }
	}

	public static UsageAction CreateFromUse(SourceSpanInfo info, CppFileSession ctx, ITextBuffer data, string[] lines)
	{
		try
		{
			var ri = new NodeFlags(info);
			// Any other kind yields no action.
			switch (ri.Kind)
			{
				case n13.KDevelopUnderlining:
				case n13.KDevelopError:
				case n13.KDevelopErrorRecursive:
				case n13.KDevelopErrorWithRecommendation:
					break;
				default:
					return null;
			}

			UsageInfo props = AnalyzeUsage(info.span.iStartLine, info.span.iStartIndex, ctx, data, lines);
			if (!props.IsValid)
				return null;

			UsageContext sfp = new UsageContext() { Context = ctx, Document = data };
			// A call becomes a constructor stub under the recommendation kind and a function stub
			// otherwise. An assignment ending in ";" becomes a field stub, and anything else gets
			// no action.
			if (props.HasParentheses)
			{
				if (ri.Kind == n13.KDevelopErrorWithRecommendation)
					return new ConstructorStubAction(props, sfp, true);
				else
					return new FunctionStubAction(props, sfp, string.Format("Create function/method stub for '{0}'", props.UsageText));
			}
			else if (props.HasInitializerSpan)
			{
				return new FieldStubAction(props, sfp);
			}
			else
				return null;
		}
		catch (Exception ex)
		{
			// Any exception is logged and becomes null, so a failed analysis just offers no
			// action.
			ctx.CoreLog.e_2(ex, "while trying to build a create-from-use action");
			return null;
		}
	}

	/// <summary>
	/// Scans forward from (line, index): the first token must be an identifier starting exactly
	/// there. Next, "(" switches to argument scanning, "=" switches to initializer scanning, and
	/// any other token ends the scan.
	/// </summary>
	internal static UsageInfo AnalyzeUsage(int line, int index, CppFileSession context, ITextBuffer data, string[] lines)
	{
		UsageInfo props = new UsageInfo();
		props.NameSpan = SourceCoordinates.Invalid;
		props.InitializerStart = SourceCoordinates.Invalid;
		props.ExpressionSpan = new SourceRange(SourceCoordinates.Invalid, SourceCoordinates.Invalid);
		props.ParenthesesSpan = SourceCoordinates.Invalid;
		props.InitializerSpan = new SourceRange(SourceCoordinates.Invalid, SourceCoordinates.Invalid);

		using (SourceRangeHelper.TokenizedLines ta = new SourceRangeHelper.TokenizedLines(context, lines, line, index, data))
		{
			bool wordExpected = true, callExpected = false, assignmentExpected = false;
			int tokensInParameters = 0;
			SourceCoordinates endOfFunctionName = SourceCoordinates.Invalid, startOfAssignedValue = SourceCoordinates.Invalid;
			int nestedParameterListDepth = 0;
			foreach (SourceRangeHelper.LineToken token in ta.EnumerateTokens(true, index, -1, false))
			{
				if (wordExpected)
				{
					if (token.Token.b != CharClassifier.KeywordKind.Identifier)
					{
						// Returning here leaves NameSpan invalid, so IsValid is false.
						return props;
					}
					else
					{
						if (token.Line != line || token.Token.e != index)
							throw new Exception("Error location is not pointing at start of token");
						props.NameSpan = new SourceCoordinates(token.Line, token.Token.e);
						props.UsageText = ta.GetTokenText(token);
						wordExpected = false;
					}
				}
				else if (!callExpected && !assignmentExpected)
				{
					string tok = ta.GetTokenText(token);
					if (tok == "(")
					{
						endOfFunctionName = new SourceCoordinates(token.Line, token.Token.e);
						callExpected = true;
					}
					else if (tok == "=")
						assignmentExpected = true;
					else
						break;
				}
				else if (callExpected)
				{
					string tok = ta.GetTokenText(token);
					// Nested parentheses are counted, so only the ")" closing the call's own "("
					// ends it; in f(g(1)) that is the second ")".
					if (tok == "(")
						nestedParameterListDepth++;
					else if (tok == ")")
					{
						if (--nestedParameterListDepth < 0)
						{
							if (tokensInParameters == 0)
								props.ParenthesesSpan = endOfFunctionName;
							else
								props.ParenthesesSpan = new SourceCoordinates(token.Line, token.Token.e);
							break;
						}
					}

					tokensInParameters++;
				}
				else if (assignmentExpected)
				{
					// The initializer span runs from the first token after "=" to the ";"; without
					// a ";" it stays invalid.
					if (!startOfAssignedValue.Valid)
						startOfAssignedValue = new SourceCoordinates(token.Line, token.Token.e);
					string item = ta.GetTokenText(token);
					if (item == ";")
					{
						props.InitializerSpan = new SourceRange(startOfAssignedValue, new SourceCoordinates(token.Line, token.Token.e));
						break;
					}
				}
			}

			// Any failure to get a valid expression span throws, which CreateFromUse turns into
			// null.
			var expr = TaskCommentHelper.p.a(ta, ta.EnumerateTokens(false, index, -1, false));
			if (expr == null)
				throw new Exception(string.Format("Cannot determine the span of the expression at ({0},{1})", line, index));
			props.ExpressionSpan = expr.a();
			if (!props.ExpressionSpan.d())
				throw new Exception(string.Format("Cannot determine the span of the expression at ({0},{1})", line, index));

			// From the expression end, skips one token, then records the token after an "=" as
			// InitializerStart; any other token ends the loop.
			bool foundEqualSign = false;
			int tokensToSkip = 1;
			foreach (var token in ta.EnumerateTokens(false, props.ExpressionSpan.i.CharOffset, props.ExpressionSpan.i.Line, false))
			{
				if (tokensToSkip > 0)
					tokensToSkip--;
				else if (ta.GetTokenText(token) == "=")
					foundEqualSign = true;
				else
				{
					if (foundEqualSign)
						props.InitializerStart = new SourceCoordinates(token.Line, token.Token.e);
					break;
				}
			}
		}

		return props;
	}

	public bool Matches(ClangSourceAnalyzer sync)
	{
		// Throws when the name position cannot be mapped or no longer analyzes as a usage, so
		// positions from the old analysis are not acted on.
		SourceCoordinates errorLoc = sync.MapToOriginal(Props.NameSpan, LocationMapper.MappingMode.KeepRangeSize);
		if (!errorLoc.Valid)
			throw new Exception("The code modifications since last check interfere with create-from-usage logic");

		var text = SourceFile.Document.GetText();
		var newLines = text != null ? text.Split('\n') : null;

		var newProps = AnalyzeUsage(errorLoc.Line, errorLoc.CharOffset, SourceFile.Context, SourceFile.Document, newLines);
		if (!newProps.IsValid)
			throw new Exception("The code modifications since last check interfere with create-from-usage logic");
		var tlines = SourceFile.Document.GetTextLines();

		// One-element array because ConvertRecordsToByteOffsets works on arrays of records.
		UsageSlot[] tsms = new UsageSlot[1];
		CodeSenseBackend.SourceText sfc = SourceFile.Context.Engine.LoadSourceText(SourceFile.Context.FilePath);
		if (sfc == null)
			throw new Exception("Cannot get the contents of " + SourceFile.Context.FilePath);

		tsms[0].Info = newProps;
		LineOffsetUtilities.ConvertRecordsToByteOffsets<UsageSlot>(sfc.Bytes, tsms, new OffsetAdapter(tlines));
		return Apply(sync, errorLoc, tsms[0]);
	}

	/// <summary>
	/// Gives LineOffsetUtilities indexed access to the seven positions of a UsageSlot. GetOffset
	/// turns a line/column into a buffer position, and SetOffset stores the converted value.
	/// </summary>
	private class OffsetAdapter : LineOffsetUtilities.IOffsetAccessor<UsageSlot>
	{
		private IVsTextLines _lines;
		public OffsetAdapter(IVsTextLines lines)
		{
			_lines = lines;
		}

		public int FieldCount { get { return 7; } }

		public int GetOffset(ref UsageSlot value, int index)
		{
			SourceCoordinates pos;
			switch (index)
			{
				case 0: pos = value.Info.NameSpan; break;
				case 1: pos = value.Info.InitializerStart; break;
				case 2: pos = value.Info.ExpressionSpan.i; break;
				case 3: pos = value.Info.ExpressionSpan.c; break;
				case 4: pos = value.Info.ParenthesesSpan; break;
				case 5: pos = value.Info.InitializerSpan.i; break;
				case 6: pos = value.Info.InitializerSpan.c; break;
				default: return 0;
			}

			if (!pos.Valid)
				return 0;
			int result;
			// A failing HRESULT from the text buffer is raised as an exception.
			ErrorHandler.ThrowOnFailure(_lines.GetPositionOfLineIndex(pos.Line, pos.CharOffset, out result));
			return result;
		}

		public void SetOffset(ref UsageSlot structInstance, int index, int newPos)
		{
			switch (index)
			{
				case 0:
					if (structInstance.Info.NameSpan.Valid)
						structInstance.NameStartOffset = newPos;
					else
						structInstance.NameStartOffset = -1;
					break;
				case 1:
					if (structInstance.Info.InitializerStart.Valid)
						structInstance.InitializerStartOffset = newPos;
					else
						structInstance.InitializerStartOffset = -1;
					break;
				case 2:
					if (structInstance.Info.ExpressionSpan.i.Valid)
						structInstance.ExpressionStartOffset = newPos;
					else
						structInstance.ExpressionStartOffset = -1;
					break;
				case 3:
					if (structInstance.Info.ExpressionSpan.c.Valid)
						structInstance.ExpressionEndOffset = newPos;
					else
						structInstance.ExpressionEndOffset = -1;
					break;
				case 4:
					if (structInstance.Info.ParenthesesSpan.Valid)
						structInstance.ParenthesisOffset = newPos;
					else
						structInstance.ParenthesisOffset = -1;
					break;
				case 5:
					if (structInstance.Info.InitializerSpan.i.Valid)
						structInstance.StatementStartOffset = newPos;
					else
						structInstance.StatementStartOffset = -1;
					break;
				case 6:
					if (structInstance.Info.InitializerSpan.c.Valid)
						structInstance.StatementEndOffset = newPos;
					else
						structInstance.StatementEndOffset = -1;
					break;
			}
		}
	}
}
