/*
 * Scans the whole CMake buffer for one editor request and returns a ParseContext that wraps a
 * CMakeStructureNode built from the tokens and the caret offset. When asked, it also pairs () and
 * [] brackets for brace highlighting. For Check requests it turns runs of three or more
 * consecutive shell comments into collapsible regions. Bracket arguments, quoted strings and
 * identifiers are split by the scanner so that variable references inside them become separate
 * tokens, as in CMakeTokenizer. Goto requests skip all this and ask the project, through
 * background work, where the word under the caret is defined.
 */
using System;
using System.Collections.Generic;
using Dravidor.LanguageServices.Interfaces;
using ZalmeZa.Editor.Coordinates;

namespace CyraTecImpl.CMake
{
	internal class CMakeParser : IParser
	{
		private readonly CMakeLanguageService m_Service;
		private CMakeScanner m_Impl = new CMakeScanner();

		public CMakeParser(CMakeLanguageService service)
		{
			m_Service = service;
		}

		public ParseContext CreateParser(IParseSource context, bool needBraceHighlighters)
		{
			if (context.Reason == ParseReasonWrapper.Goto) {
				return BuildQuickInfo(context);
			}

			var line = context.Lexer.Text;
			var highlighters = needBraceHighlighters ? new List<TextSpan2[]>() : null;
			var outlining = context.Reason == ParseReasonWrapper.Check ? new List<ErrorItem>() : null;
			// The scanner state starts at Default because the buffer is scanned from its
			// beginning, not line by line.
			var cmt = CMakeScanner.ScannerTokenKind.Default;
			var tokens = new List<CMakeScanner.ScanToken>();
			var braces = new Stack<int>();
			int startOfCommentBlock = -1;
			// Number of shell-comment tokens in the current run; a fold needs at least 3.
			int lastLinetWithLineComment = 0;
			int endOfComment = 0;

			foreach (var entry in m_Impl.Parse(line, ref cmt))
			{
				// Consecutive shell comment tokens are counted as one run; the run becomes a fold
				// when a non-comment token or the end of the file ends it with at least 3 comments.
				if (entry.Token == CMakeScanner.ScannerTokenKind.ShellComment)
				{
					if (startOfCommentBlock == -1)
						startOfCommentBlock = entry.Start;
					endOfComment = entry.End;
					lastLinetWithLineComment++;
				}
				else
				{
					if (lastLinetWithLineComment >= 3 && outlining != null)
					{
						var tag = new ErrorItem
						{
							Range = new TextSpan2(context.Buffer.ConvertOffset(startOfCommentBlock), context.Buffer.ConvertOffset(endOfComment)),
							DefaultCollapsedText = "# ..."
						};
						outlining.Add(tag);
					}
					lastLinetWithLineComment = 0;
					startOfCommentBlock = -1;
				}
				// Split tokens bypass the brace matching below; only Bracket tokens take part in
				// it.
				if (entry.Token == CMakeScanner.ScannerTokenKind.BracketArgument || entry.Token == CMakeScanner.ScannerTokenKind.Quotes || entry.Token == CMakeScanner.ScannerTokenKind.Identifier)
					m_Impl.SplitNonCompositeTokens(line, entry, tokens);
				else
				{
					tokens.Add(entry);
					if (highlighters != null && entry.Token == CMakeScanner.ScannerTokenKind.Bracket)
					{
						// Openers push their offset. A closer pops only when it matches the top
						// opener as () or []; otherwise the stack is left as it is and no pair is
						// recorded.
						if (CMakeScanner.IsBrace(line[entry.Start]))
							braces.Push(entry.Start);
						else if (braces.Count>0)
						{
							var c2 = line[entry.Start];
							var c1 = line[braces.Peek()];
							if ((c1 == '(' && c2 == ')') || (c1 == '[' && c2 == ']'))
							{
								var b = new SpanCursor();
								var b2 = new SpanCursor();
								var coords = context.Buffer.ConvertOffset(braces.Peek());
								b.StartLine = coords.Line; b.StartColumn = coords.CharOffset;
								// Each highlighted span is one column wide and covers just the
								// bracket character.
								b.ExtendColumns(1);
								coords = context.Buffer.ConvertOffset(entry.Start);
								b2.StartLine = coords.Line; b2.StartColumn = coords.CharOffset;
								b2.ExtendColumns(1);
								braces.Pop();
								highlighters.Add(new[] { b.ToSpan(), b2.ToSpan()});
							}
						}
					}
				}
			}

			// A comment run that reaches the end of the buffer is never closed by a following
			// token, so it is flushed here.
			if (lastLinetWithLineComment >= 3 && outlining != null)
				outlining.Add(new ErrorItem { Range = new TextSpan2(context.Buffer.ConvertOffset(startOfCommentBlock), context.Buffer.ConvertOffset(endOfComment)), DefaultCollapsedText = "# ..." });

			// CMakeStructureNode works with flat text offsets, so the caret position is converted
			// before the node is built.
			var caretOffset = context.Buffer.ConvertToOffset(context.Lexer.Position);
			return new ParseContext(new CMakeStructureNode(line, tokens.ToArray(), caretOffset, context.Lexer.FilePath, m_Service))
			{
				SpanGroups = highlighters,
				ErrorItems = outlining,
			};
		}

		/// <summary>
		/// Runs the word lookup through BackgroundWork and asks the project for the definition. The
		/// returned value and startPos become the file and line of a CMakeNavigator. A missing
		/// project or name, a failed lookup or any exception gives a default ParseContext.
		/// </summary>
		public ParseContext BuildQuickInfo (IParseSource context)
		{
			try
			{
				var set = BackgroundWork.Run(() => LookUpVariable(context));

				if (set.project == null || set.name == null)
					return default(ParseContext);
				
				if (set.project.QuickInfoInCurrentPosition(set.name, out string value, out int startPos))
					return new ParseContext { ProjectRef = new CMakeNavigator(value, startPos) };
			}
			catch
			{
			}
			return default(ParseContext);
		}

		private VariableLookup LookUpVariable (IParseSource request)
		{
			var result = default(VariableLookup);
			result.project = m_Service.TryGetProjectForCMakeFile(request.Lexer.FilePath) as IExtendedProject;
			if (result.project != null)
			{
				string line = TextHelpers.GetLine(request.Buffer, request.Lexer.Position.Line);
				if (line != null)
				{
					// A caret past the end of the line is clamped to the last character. The two
					// loops then widen left and right over characters that IsTokenChar accepts to
					// get the whole word.
					int startCharPos = Math.Min(request.Lexer.Position.CharOffset, line.Length - 1);
					for (; startCharPos > 0 && CMakeScanner.IsTokenChar(line[startCharPos - 1]); startCharPos--) ;
					int endCharPos = startCharPos;
					for (; endCharPos < line.Length && CMakeScanner.IsTokenChar(line[endCharPos]); endCharPos++) ;
					result.name = line.Substring(startCharPos, endCharPos - startCharPos);
				}
			}
			return result;
		}

		/// <summary>
		/// Points at the start of the given line with a zero-width range.
		/// </summary>
		private class CMakeNavigator : GoToTarget
		{
			private readonly string fileName;
			private readonly int line;

			public CMakeNavigator(string fileName, int line)
			{
				this.fileName = fileName;
				this.line = line;
			}

			public DefinitionLocation GetDefinition(IQuickInfoContext context)
			{
				return new DefinitionLocation(fileName, TextSpan2.FromLine(line, 0, 0), null);
			}
		}

		private struct VariableLookup
		{
			public string name;
			public IExtendedProject project;
		}
	}
}
