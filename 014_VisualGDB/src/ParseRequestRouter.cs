/*
 * Routes editor parse requests to an inner parser. ExecuteParseRequest turns the context's request
 * type into a specific SourceParseRequest kind and submits it. It then copies that request's
 * result into the matching field of ParseResults; unrecognised types fall back to a core request
 * whose result is not copied. Completion-style requests without a filter first extend their target
 * span to the caret. A result collector is created only when results are asked for, and its items
 * are attached to the returned value. SubmitRequest and SupportsFeature pass straight through.
 */
using System;
using Dravidor.LanguageServices.Interfaces;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing;

class ParseRequestRouter : ParseRequestHandlerBase, CppParser
{
	private readonly CppParser _InnerParser;

	public ParseRequestRouter(CppParser innerParser)
	{
		_InnerParser = innerParser;
	}

	/// <summary>
	/// Example: the target starts at offset 10 on the caret's line and the caret is at 14. If the
	/// text between is "foo_", the target end moves to 14; if it is "a.b", the '.' leaves the
	/// target unchanged. Only leading spaces and tabs are trimmed. Nothing happens when the caret
	/// is on another line or at or before the target start.
	/// </summary>
	private static void ExtendTargetToCaret(ParseContext2 context)
	{
		SourceCoordinates caret = context.View.GetCaretPosition();
		if (caret.Line == context.TargetLocation.Start.Line && caret.CharOffset > context.TargetLocation.Start.CharOffset)
		{
			string text = ((ITextBuffer)context.View).GetText(SourceRange.MakeSingleLine(caret.Line, context.TargetLocation.Start.CharOffset, caret.CharOffset), true).TrimStart(' ', '\t');
			bool hasOtherChars = false;
			foreach (char c in text)
			{
				if (!CharClassifier.IsIdentifierChar(c))
				{
					hasOtherChars = true;
					break;
				}
			}

			if (!hasOtherChars)
				context.SetTargetEnd(caret.CharOffset);
		}
	}

	public ParseResults ExecuteParseRequest(ParseContext2 context, bool collectResults)
	{
		// The lambdas below assign into this local, so the chosen result field ends up in the
		// returned value.
		ParseResults result = default(ParseResults);
		ParseResultCollector collector = null;
		if (collectResults)
			collector = new ParseResultCollector();

		SourceParseRequest request;
		Action applyResult;

		switch (context.RequestType)
		{
			case ParseReasonWrapper.MemberSelect:
			case ParseReasonWrapper.MemberSelectAndHighlightBraces:
			case ParseReasonWrapper.CompleteWord:
			case ParseReasonWrapper.DisplayMemberList:
				{
					if (context.Filter == null)
						ExtendTargetToCaret(context);
					// The last argument is true for every completion-style type except
					// MemberSelectAndHighlightBraces.
					var req = new SourceParseRequest.CodeComplete(context.Reason, context.TargetLocation, context.View, context.Filter, collector, context.RequestType != ParseReasonWrapper.MemberSelectAndHighlightBraces);
					applyResult = () => result.CC = req.Result;
					request = req;
					break;
				}
			case ParseReasonWrapper.MethodTip:
				{
					var req = new SourceParseRequest.MethodTip(context.Reason, context.TargetLocation, context.View, context.Filter, collector);
					applyResult = () => result.MT = req.Result;
					request = req;
					break;
				}
			case ParseReasonWrapper.Goto:
				{
					var req = new SourceParseRequest.GoTo(context.Reason, context.TargetLocation, context.View, context.Filter, collector, context.IgnoreMacroDefinitionsAtCache);
					applyResult = () => result.GT = req.Result;
					request = req;
					break;
				}
			case ParseReasonWrapper.QuickInfo:
				{
					var req = new SourceParseRequest.DataTip(context.Reason, context.TargetLocation, context.View, context.Filter, collector);
					applyResult = () => result.DT = req.Result;
					request = req;
					break;
				}
			case ParseReasonWrapper.Check:
				{
					var req = new SourceParseRequest.Check(context.Reason, context.TargetLocation, context.View, context.Filter, collector);
					applyResult = () => result.Check = req.Result;
					request = req;
					break;
				}
			default:
				request = new SourceParseRequest.Core(context.Reason, context.TargetLocation, context.View, context.Filter, collector);
				applyResult = null;
				break;
		}

		_InnerParser.SubmitRequest(request);
		// The chosen result is read from the request only after SubmitRequest returns.
		if (applyResult != null)
			applyResult();

		// This is null when collectResults is false. It is also null when the collector's
		// SetResults was never called.
		result.CollectedItems = collector?.Results;
		return result;
	}

	public bool SupportsFeature<T>()
	{
		return _InnerParser.SupportsFeature<T>();
	}

	public void SubmitRequest(SourceParseRequest request)
	{
		_InnerParser.SubmitRequest(request);
	}

	class ParseResultCollector : IParseResultCollector
	{
		public ParseResultItem[] Results { get; private set; }

		public void SetResults(ParseResultItem[] results)
		{
			Results = results;
		}
	}
}
